namespace earc2
{
    /// <summary>
    /// An entry of an archive to be written by EARC.CreateArchive.
    /// </summary>
    public class EArchiveFileCreation : EArchiveFile
    {
        /// <summary>
        /// Where the entry's data comes from: a file on disk, or else the Path of an entry of the
        /// archive being edited.
        /// </summary>
        public string FilePath { get; set; } = "";
        public int SizeUncompressedOriginal { get; set; }
    }
}
