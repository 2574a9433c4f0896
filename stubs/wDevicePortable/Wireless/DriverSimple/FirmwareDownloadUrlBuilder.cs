// Stand-in for the maker's FirmwareDownloadUrlBuilder (wDevicePortable.Wireless.DriverSimple):
// composes the address a firmware file is downloaded from.
namespace wDevicePortable.Wireless.DriverSimple
{
    public static class FirmwareDownloadUrlBuilder
    {
        /// <summary>RF firmware (FW_UPDATE): the document is a file under the download path, e.g. "http://host/files" + "fw.bin" → "http://host/files/fw.bin".</summary>
        public static string GetDownloadAddressFromPathAndDocumentId(string path, string documentId)
        {
            path = path.Trim();
            documentId = documentId.Trim();
            if (documentId.Length == 0)
                return path;
            return path.TrimEnd('/') + "/" + Uri.EscapeDataString(documentId.TrimStart('/'));
        }

        /// <summary>Converter firmware (UpdateFirmware): the cloud sends the full address; it is used as given, escaped where needed.</summary>
        public static string GetDownloadAddressFromFullUrl(string url)
        {
            url = url.Trim();
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsoluteUri : url;
        }
    }
}
