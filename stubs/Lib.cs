// Stands in for Lib, the maker's library that hands out the Aspose licence text.
// There is no licence text here, so it gives none.
namespace Lib;

public static class AsposeLicense
{
    public static string Get() => string.Empty;
}
