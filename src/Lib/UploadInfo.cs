namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// A temporary upload. The server fills UploadID and Size; Title and Extension name the file that
    /// it becomes.
    /// </summary>
    public class UploadInfo
    {
        public int UploadID { get; set; }

        public string Title { get; set; }

        public string Extension { get; set; }

        public long Size { get; set; }
    }
}
