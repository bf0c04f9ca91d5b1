// Stands in for Aspose.Email. The program reads no mail store; only the licence call and the
// FolderInfo type (an item count over a folder tree) are named by its code.
namespace Aspose.Email
{
    public class License
    {
        // There is no Aspose licence here (Lib.AsposeLicense.Get() gives no licence text): every stream is refused.
        public void SetLicense(Stream stream) =>
            throw new InvalidOperationException("Aspose.Email stand-in: the stream holds no licence; none is accepted.");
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
