/*
 * Holds one file's expected SHA1, name and URL, all set by the constructor; DownloadedFilePath is
 * left unset for later assignment.
 */
namespace EPNetUpdater.WAL
{
    public class FileInfo
    {
        public string SHA1 { get; set; }

        public string FileName { get; set; }

        public string URL { get; set; }

        public string DownloadedFilePath { get; set; }

        public FileInfo(string sha1, string filename, string url)
        {
            this.SHA1 = sha1;
            this.FileName = filename;
            this.URL = url;
        }
    }
}
