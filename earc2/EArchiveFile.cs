namespace earc2
{
    /// <summary>
    /// One entry of an archive.
    /// </summary>
    public class EArchiveFile
    {
        public string ArchivePath { get; set; } = "";
        /// <summary>The path inside the archive, with '/' between folders.</summary>
        public string Path { get; set; } = "";
        public string DataPath { get; set; } = "";
        public long Hash { get; set; }
        public int SizeUncompressed { get; set; }
        public int SizeCompressed { get; set; }
        /// <summary>
        /// 0x1 autoload, 0x2 compressed, 0x4 reference, 0x8 no archive, 0x10 patched,
        /// 0x20 patched and deleted, 0x40 encrypted.
        /// </summary>
        public uint Flags { get; set; }
        public uint DataPathOffset { get; set; }
        public long DataOffset { get; set; }
        public uint PathOffset { get; set; }
        public byte LocalizeType { get; set; }
        public byte Locale { get; set; }
        public ushort ChunkKey { get; set; }
        /// <summary>True when the entry was read from an archive with encrypted metadata.</summary>
        public bool HeaderEncrypted { get; set; }

        /// <summary>Path up to and including its last '/', or "" when there is none.</summary>
        public string Directory
        {
            get { return Path.Substring(0, Path.LastIndexOf('/') + 1); }
        }

        /// <summary>Path after its last '/'.</summary>
        public string Filename
        {
            get { return Path.Substring(Path.LastIndexOf('/') + 1); }
        }

        public bool Compressed
        {
            get { return (Flags & 0x2) != 0; }
        }

        public bool Encrypted
        {
            get { return (Flags & 0x40) != 0; }
        }
    }
}
