// Stands in for LicenseApi, the maker's licence client. Its licence server cannot be had, so this
// stand-in always refuses: the program is always the trial version. No key, file, setting,
// environment variable or date changes that.
using System.Text;

namespace LicenseApi;

public enum ToolVersion
{
    __Version_Trial = 0,
    Demo = __Version_Trial,
    DEMO = __Version_Trial,
    __Version_Standard = 1,
    __Version_Full = 2,
    Pro = __Version_Full,
    Expired = 3,
}

public enum ItemStatus
{
    EXCEEDED_DEMO,
}

public enum PricingType
{
    Monthly,
    OneTime,
}

public class SubscriptionRequestModel
{
    public int ModuleIndex { get; set; }
    public string ModelName { get; set; }
    public PricingType pricingType { get; set; }
}

public class LicenseController
{
    private const string Refused =
        "The licence could not be activated: the licence server cannot be reached.";

    private readonly int _toolId;
    private readonly string _toolName;

    public LicenseController(int toolId, string toolName)
    {
        _toolId = toolId;
        _toolName = toolName ?? string.Empty;
    }

    public ToolVersion GetLicenceStatus(int moduleId) => ToolVersion.__Version_Trial;

    public bool ActivateLicenseByKey(string key, int moduleId, out string message)
    {
        message = Refused;
        return false;
    }

    public bool ActivateLicense(string filePath, out string message)
    {
        message = Refused;
        return false;
    }

    public ItemStatus GetItemStatusOnAddItem(int moduleId, string moduleName, string itemPath, ref string message)
    {
        return ItemStatus.EXCEEDED_DEMO;
    }

    // Writes a plain text request file (Documents folder, else the temp folder) and returns its path.
    public string GenerateCustomLicenceRequest(List<SubscriptionRequestModel> modules)
    {
        var text = new StringBuilder();
        text.AppendLine("Licence request");
        text.AppendLine($"Tool id: {_toolId}");
        text.AppendLine($"Tool name: {_toolName}");
        foreach (var m in modules ?? new List<SubscriptionRequestModel>())
        {
            if (m == null) continue;
            text.AppendLine($"Module: index {m.ModuleIndex}, name {m.ModelName}, pricing {m.pricingType}");
        }

        var safeName = string.Concat(_toolName.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
        var fileName = $"{safeName}_LicenceRequest_{DateTime.Now:yyyyMMdd_HHmmss}.txt";

        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        foreach (var folder in new[] { documents, Path.GetTempPath() })
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            var path = Path.Combine(folder, fileName);
            try
            {
                File.WriteAllText(path, text.ToString());
                return path;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        throw new IOException("The licence request file could not be written.");
    }
}
