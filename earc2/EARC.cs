using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace earc2
{
    /// <summary>
    /// Opens archives, extracts their entries and writes new archives.
    /// </summary>
    public static class EARC
    {
        private const int HeaderSize = 64;
        private const int EntrySize = 40;
        private const int EncryptedMetaDataBit = 0x8000;

        /// <summary>
        /// Reads the header and every entry with its strings. Throws InvalidDataException when the
        /// file does not start with "CRAF".
        /// </summary>
        public static EArchive Open(string path)
        {
            using (FileStream _stream = File.OpenRead(path))
            using (BinaryReader _reader = new BinaryReader(_stream))
            {
                if (Encoding.ASCII.GetString(_reader.ReadBytes(4)) != "CRAF")
                    throw new InvalidDataException(path + " is not an archive.");

                EArchive _archive = new EArchive();
                _archive.ArchivePath = path;
                _archive.VersionMinor = _reader.ReadUInt16();
                int _versionMajor = _reader.ReadUInt16();
                _archive.VersionMajor = _versionMajor & 0x7FFF;
                _archive.EncryptedMetaData = (_versionMajor & EncryptedMetaDataBit) != 0;
                _archive.FileCount = _reader.ReadInt32();
                _archive.BlockSize = _reader.ReadUInt32();
                _archive.FileHeaderOffset = _reader.ReadUInt32();
                _archive.FileDataPathOffset = _reader.ReadUInt32();
                _archive.FilePathOffset = _reader.ReadUInt32();
                _archive.FileDataOffset = _reader.ReadUInt32();
                _archive.Flags = _reader.ReadUInt32();
                _archive.ChunkSize = _reader.ReadUInt32();
                _archive.ArchiveKey = _reader.ReadInt64();

                for (int i = 0; i < _archive.FileCount; i++)
                {
                    _stream.Position = _archive.FileHeaderOffset + (long)i * EntrySize;
                    EArchiveFile _file = new EArchiveFile();
                    _file.ArchivePath = path;
                    _file.HeaderEncrypted = _archive.EncryptedMetaData;
                    _file.Hash = _reader.ReadInt64();
                    long _key = EntryKey(_archive.EncryptedMetaData, _archive.ArchiveKey, _file.Hash);
                    _file.SizeUncompressed = _reader.ReadInt32() ^ (int)(_key >> 32);
                    _file.SizeCompressed = _reader.ReadInt32() ^ (int)_key;
                    _file.Flags = _reader.ReadUInt32();
                    _file.DataPathOffset = _reader.ReadUInt32();
                    _file.DataOffset = _reader.ReadInt64() ^ _key;
                    _file.PathOffset = _reader.ReadUInt32();
                    _file.LocalizeType = _reader.ReadByte();
                    _file.Locale = _reader.ReadByte();
                    _file.ChunkKey = _reader.ReadUInt16();
                    _file.DataPath = ReadString(_reader, _file.DataPathOffset);
                    _file.Path = ReadString(_reader, _file.PathOffset);
                    _archive.Files.Add(_file);
                }

                return _archive;
            }
        }

        /// <summary>
        /// Writes the entry's uncompressed bytes to directory + file.Path, creating the folders on
        /// the way. The entry is read from archive.ArchivePath.
        /// </summary>
        public static void ExtractFile(EArchive archive, EArchiveFile file, string directory)
        {
            string _target = directory + file.Path;
            Directory.CreateDirectory(Path.GetDirectoryName(_target));
            File.WriteAllBytes(_target, ReadData(archive.ArchivePath, file));
        }

        /// <summary>
        /// Writes a new archive at path with the header values of archive and one entry per item
        /// of files, in list order. An item whose FilePath names no file on disk takes the data of
        /// the entry of archive.Files whose Path equals that FilePath. The sizes and offsets that
        /// are written are set on the items.
        /// </summary>
        public static void CreateArchive(string path, EArchive archive, List<EArchiveFileCreation> files)
        {
            using (FileStream _stream = File.Create(path))
            using (BinaryWriter _writer = new BinaryWriter(_stream))
            {
                uint _fileDataPathOffset = (uint)(HeaderSize + files.Count * EntrySize);
                _stream.Position = _fileDataPathOffset;
                foreach (var _file in files)
                {
                    _file.DataPathOffset = (uint)_stream.Position;
                    WriteString(_writer, _file.DataPath);
                }

                uint _filePathOffset = (uint)_stream.Position;
                foreach (var _file in files)
                {
                    _file.PathOffset = (uint)_stream.Position;
                    WriteString(_writer, _file.Path);
                }

                uint _fileDataOffset = (uint)Align(_stream, archive.BlockSize);
                foreach (var _file in files)
                {
                    byte[] _data = File.Exists(_file.FilePath)
                        ? File.ReadAllBytes(_file.FilePath)
                        : ReadData(archive.ArchivePath, archive.Files.Find(x => x.Path == _file.FilePath));
                    _file.DataOffset = Align(_stream, archive.BlockSize);
                    _file.SizeUncompressed = _data.Length;
                    WriteData(_writer, _data, _file, archive);
                    _file.SizeCompressed = (int)(_stream.Position - _file.DataOffset);
                }

                _stream.Position = 0;
                _writer.Write(Encoding.ASCII.GetBytes("CRAF"));
                _writer.Write((ushort)archive.VersionMinor);
                _writer.Write((ushort)((archive.VersionMajor & 0x7FFF) | (archive.EncryptedMetaData ? EncryptedMetaDataBit : 0)));
                _writer.Write(files.Count);
                _writer.Write(archive.BlockSize);
                _writer.Write((uint)HeaderSize);
                _writer.Write(_fileDataPathOffset);
                _writer.Write(_filePathOffset);
                _writer.Write(_fileDataOffset);
                _writer.Write(archive.Flags);
                _writer.Write(archive.ChunkSize);
                _writer.Write(archive.ArchiveKey);
                _writer.Write(new byte[16]);

                foreach (var _file in files)
                {
                    long _key = EntryKey(archive.EncryptedMetaData, archive.ArchiveKey, _file.Hash);
                    _writer.Write(_file.Hash);
                    _writer.Write(_file.SizeUncompressed ^ (int)(_key >> 32));
                    _writer.Write(_file.SizeCompressed ^ (int)_key);
                    _writer.Write(_file.Flags);
                    _writer.Write(_file.DataPathOffset);
                    _writer.Write(_file.DataOffset ^ _key);
                    _writer.Write(_file.PathOffset);
                    _writer.Write(_file.LocalizeType);
                    _writer.Write(_file.Locale);
                    _writer.Write(_file.ChunkKey);
                }
            }
        }

        /// <summary>
        /// Reads an entry's uncompressed bytes. Compressed entries are read chunk by chunk until
        /// SizeUncompressed bytes are out.
        /// </summary>
        private static byte[] ReadData(string archivePath, EArchiveFile file)
        {
            using (FileStream _stream = File.OpenRead(archivePath))
            using (BinaryReader _reader = new BinaryReader(_stream))
            {
                _stream.Position = file.DataOffset;
                if (!file.Compressed)
                    return _reader.ReadBytes(file.SizeUncompressed);

                long _chunkKey = ChunkLengthKey(file.HeaderEncrypted, file.ChunkKey);
                MemoryStream _data = new MemoryStream(file.SizeUncompressed);
                while (_data.Length < file.SizeUncompressed)
                {
                    int _compressedLength = _reader.ReadInt32() ^ (int)(_chunkKey >> 32);
                    // The piece's own length is not needed: the decompressed bytes tell it.
                    _reader.ReadInt32();
                    using (ZLibStream _zlib = new ZLibStream(new MemoryStream(_reader.ReadBytes(_compressedLength)), CompressionMode.Decompress))
                    {
                        _zlib.CopyTo(_data);
                    }
                }
                return _data.ToArray();
            }
        }

        /// <summary>
        /// Writes an entry's bytes as they are, or, when its compressed flag is set, as zlib chunks
        /// of archive.ChunkSize kilobytes.
        /// </summary>
        private static void WriteData(BinaryWriter writer, byte[] data, EArchiveFile file, EArchive archive)
        {
            if (!file.Compressed)
            {
                writer.Write(data);
                return;
            }

            int _chunkSize = (int)archive.ChunkSize * 1024;
            long _chunkKey = ChunkLengthKey(archive.EncryptedMetaData, file.ChunkKey);
            for (int _start = 0; _start < data.Length; _start += _chunkSize)
            {
                int _length = Math.Min(_chunkSize, data.Length - _start);
                MemoryStream _compressed = new MemoryStream();
                using (ZLibStream _zlib = new ZLibStream(_compressed, CompressionLevel.Optimal, true))
                {
                    _zlib.Write(data, _start, _length);
                }
                writer.Write((int)_compressed.Length ^ (int)(_chunkKey >> 32));
                writer.Write(_length ^ (int)_chunkKey);
                writer.Write(_compressed.ToArray());
            }
        }

        /// <summary>
        /// The key that an entry's sizes and data offset are XORed with; 0 leaves them plain.
        /// </summary>
        private static long EntryKey(bool encrypted, long archiveKey, long hash)
        {
            return encrypted ? EArchive.FixedMasterKey ^ archiveKey ^ hash : 0;
        }

        /// <summary>
        /// The key that a chunk's two lengths are XORed with; 0 leaves them plain.
        /// </summary>
        private static long ChunkLengthKey(bool encrypted, ushort chunkKey)
        {
            return encrypted ? EArchive.FixedMasterKey ^ chunkKey : 0;
        }

        /// <summary>
        /// Moves the stream to the next multiple of blockSize; gaps hold zeros.
        /// </summary>
        private static long Align(Stream stream, uint blockSize)
        {
            stream.Position = (stream.Position + blockSize - 1) / blockSize * blockSize;
            return stream.Position;
        }

        private static string ReadString(BinaryReader reader, uint offset)
        {
            reader.BaseStream.Position = offset;
            List<byte> _bytes = new List<byte>();
            for (byte _b = reader.ReadByte(); _b != 0; _b = reader.ReadByte())
            {
                _bytes.Add(_b);
            }
            return Encoding.UTF8.GetString(_bytes.ToArray());
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(Encoding.UTF8.GetBytes(value));
            writer.Write(byte.MinValue);
        }
    }
}
