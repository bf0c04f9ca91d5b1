// Stands in for Aspose.Email. The program reads no mail store; only the licence call and the
// FolderInfo type (an item count over a folder tree) are named by its code.
namespace Aspose.Email
{
    public class License
    {
        // There is no licence to check here: a stream is always refused.
        public void SetLicense(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            var text = new StreamReader(stream).ReadToEnd();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(text)
                ? "Aspose.Email stand-in: the licence stream holds no licence text."
                : "Aspose.Email stand-in: no licence can be checked here.");
        }
    }
}

namespace Aspose.Email.Storage.Pst
{
    // A folder of a mail store. Nothing opens a store here, so a folder is empty.
    public class FolderInfo
    {
        public int ContentCount => 0;

        public IReadOnlyList<FolderInfo> GetSubFolders() => Array.Empty<FolderInfo>();
    }
}
