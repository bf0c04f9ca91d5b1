/// <summary>
/// Plain settings holder for export choices: one flag per output format, plus options to keep the
/// folder tree and skip blank lines. Nothing here stops more than one format from being chosen.
/// </summary>
public class ExportOptions
{
    public bool IsSqlScript { get; set; }

    public bool IsSQLite { get; set; }

    public bool IsDB { get; set; }

    public bool IsXml { get; set; }

    public bool IsParquet { get; set; }

    public bool IsYaml { get; set; }

    public bool IsDBF { get; set; }

    public bool IsCSV { get; set; }
    public bool IsPDF { get; set; }
    public bool IsDOC { get; set; }
    public bool IsDOCX { get; set; }
    public bool IsXLSX { get; set; }
    public bool IsTXT { get; set; }
    public bool IsXLS { get; set; }
    public bool IsHTML { get; set; }
    public bool IsACCDB { get; set; }
    public bool IsMDB { get; set; }
    /// <summary>
    /// SQLite1 and DB1 start true; every other flag starts false.
    /// </summary>
    public bool SQLite1 { get; set; } = true;
    public bool SQLite2 { get; set; }
    public bool SQLite3 { get; set; }
    public bool DB1 { get; set; } = true;
    public bool DB3 { get; set; }
    public bool MaintainFolderTree { get; set; }
    public bool SkipBlankLines { get; set; }
}
