using System.Collections.Generic;

namespace earc2
{
    /// <summary>
    /// An archive's header values and its entries, as EARC.Open reads them and EARC.CreateArchive
    /// writes them.
    /// </summary>
    public class EArchive
    {
        /// <summary>
        /// Part of the key of encrypted metadata. Archives already written depend on it, so it is
        /// never changed.
        /// </summary>
        internal const long FixedMasterKey = 0x2F6D3A1C58B4E907;

        public string ArchivePath { get; set; } = "";
        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }
        /// <summary>Alignment of file data, in bytes.</summary>
        public uint BlockSize { get; set; }
        /// <summary>Size of a compression chunk, in kilobytes.</summary>
        public uint ChunkSize { get; set; }
        public bool EncryptedMetaData { get; set; }
        /// <summary>0x1 loose data, 0x2 locale data, 0x4 debug, 0x8 bin mod.</summary>
        public uint Flags { get; set; }
        public long ArchiveKey { get; set; }
        public long MasterKey { get { return FixedMasterKey; } }
        public int FileCount { get; set; }
        public uint FileHeaderOffset { get; set; }
        public uint FileDataPathOffset { get; set; }
        public uint FilePathOffset { get; set; }
        public uint FileDataOffset { get; set; }
        public List<EArchiveFile> Files { get; set; } = new List<EArchiveFile>();
    }
}
