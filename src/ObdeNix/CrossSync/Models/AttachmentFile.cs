namespace ObdeNix.CrossSync.Models
{
    /// <summary>
    /// A mail attachment of a send-mail trigger: one file, or a folder whose files are all sent.
    /// </summary>
    public class AttachmentFile
    {
        public string FilePath { get; set; }

        public bool IsFile { get; set; }

        public AttachmentFile(string filePath, bool isFile)
        {
            FilePath = filePath;
            IsFile = isFile;
        }
    }
}
