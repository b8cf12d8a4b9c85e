/*
 * Tests for the archive code: each test writes input files into its own temporary folder, builds
 * an archive with EARC.CreateArchive, reopens it with EARC.Open, and checks header values, entry
 * fields, raw stored bytes and extracted bytes. xUnit creates a new instance for each test, so the
 * constructor and Dispose give every test a fresh folder and remove it afterwards. CreateSample
 * fills a dictionary keyed by archive Path with each entry's bytes, and AssertExtractsTo uses that
 * dictionary as the expected result for every entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using earc2;
using Xunit;

namespace earc2.Tests
{
    public class EarcTests : IDisposable
    {
        /// <summary>
        /// Ends with "/" because the helpers and ExtractFile join names to it by plain
        /// concatenation, not Path.Combine.
        /// </summary>
        private readonly string p_Dir = Path.Combine(Path.GetTempPath(), "earc2-" + Guid.NewGuid().ToString("N")) + "/";

        public EarcTests()
        {
            Directory.CreateDirectory(p_Dir);
        }

        public void Dispose()
        {
            // Recursive delete removes the inputs, the archives and every extraction folder in one
            // step.
            Directory.Delete(p_Dir, true);
        }

        private string WriteDiskFile(string name, byte[] data)
        {
            // Inputs go under "in/" so their disk paths differ from the archive Paths they are
            // stored under.
            string _path = p_Dir + "in/" + name;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllBytes(_path, data);
            return _path;
        }

        /// <summary>
        /// A seeded Random yields the same bytes on every run, and different seeds keep entries
        /// distinct.
        /// </summary>
        private static byte[] Bytes(int count, int seed)
        {
            byte[] _data = new byte[count];
            new Random(seed).NextBytes(_data);
            return _data;
        }

        private static EArchive NewArchive(bool encrypted)
        {
            // ChunkSize 1 means 1024-byte chunks, so the 2500-byte sample entry is split into
            // chunks of 1024, 1024 and 452 bytes.
            return new EArchive { VersionMajor = 3, VersionMinor = 20, BlockSize = 512, ChunkSize = 1, Flags = 0x1, ArchiveKey = 0x1234567890ABCDEF, EncryptedMetaData = encrypted };
        }

        /// <summary>
        /// Reads the file directly, without EARC, to check the stored form of values; ReadExactly
        /// throws if fewer than count bytes remain.
        /// </summary>
        private static byte[] ReadRaw(string path, long offset, int count)
        {
            using (FileStream _stream = File.OpenRead(path))
            {
                byte[] _bytes = new byte[count];
                _stream.Position = offset;
                _stream.ReadExactly(_bytes);
                return _bytes;
            }
        }

        /// <summary>
        /// An archive of a plain entry, a compressed one of three 1 KB chunks and an empty
        /// compressed one, written from files on disk.
        /// </summary>
        private string CreateSample(bool encrypted, Dictionary<string, byte[]> contents)
        {
            contents["text/plain.txt"] = Bytes(700, 1);
            contents["chara/nh00/body.gmdl"] = Bytes(2500, 2);
            // The empty compressed entry writes zero chunks, and on reading the loop condition 0 <
            // 0 is false, so it extracts as zero bytes.
            contents["empty.bin"] = new byte[0];
            var _files = new List<EArchiveFileCreation>
            {
                new EArchiveFileCreation { FilePath = WriteDiskFile("a/plain.txt", contents["text/plain.txt"]), Path = "text/plain.txt", DataPath = "data://text/plain.txt", Flags = 0x1, Hash = 0x1111 },
                new EArchiveFileCreation { FilePath = WriteDiskFile("b/c/body.gmdl", contents["chara/nh00/body.gmdl"]), Path = "chara/nh00/body.gmdl", DataPath = "data://chara/nh00/body.gmdl", Flags = 0x2, Hash = 0x2222, ChunkKey = 0x77 },
                new EArchiveFileCreation { FilePath = WriteDiskFile("empty.bin", contents["empty.bin"]), Path = "empty.bin", Flags = 0x2, Hash = 0x3333 },
            };
            string _path = p_Dir + (encrypted ? "encrypted.earc" : "plain.earc");
            EARC.CreateArchive(_path, NewArchive(encrypted), _files);
            return _path;
        }

        private void AssertExtractsTo(EArchive archive, Dictionary<string, byte[]> contents)
        {
            string _out = p_Dir + "out-" + Guid.NewGuid().ToString("N") + "/";
            foreach (var _file in archive.Files)
            {
                EARC.ExtractFile(archive, _file, _out);
                Assert.Equal(contents[_file.Path], File.ReadAllBytes(_out + _file.Path));
            }
            // Checked after extraction so that an expected entry missing from the archive also
            // fails.
            Assert.Equal(contents.Count, archive.Files.Count);
        }

        [Fact]
        public void CreatedArchiveOpensWithItsEntriesAndExtractsTheSameBytes()
        {
            var _contents = new Dictionary<string, byte[]>();
            string _path = CreateSample(false, _contents);

            EArchive _archive = EARC.Open(_path);

            Assert.Equal(_path, _archive.ArchivePath);
            Assert.Equal(new object[] { 3, 20, 512u, 1u, 0x1u, 0x1234567890ABCDEF, 3, false }, new object[] { _archive.VersionMajor, _archive.VersionMinor, _archive.BlockSize, _archive.ChunkSize, _archive.Flags, _archive.ArchiveKey, _archive.FileCount, _archive.EncryptedMetaData });
            EArchiveFile _plain = _archive.Files[0];
            EArchiveFile _body = _archive.Files[1];
            Assert.Equal(new[] { "text/plain.txt", "data://text/plain.txt", "text/", "plain.txt" }, new[] { _plain.Path, _plain.DataPath, _plain.Directory, _plain.Filename });
            Assert.Equal(new[] { "chara/nh00/body.gmdl", "data://chara/nh00/body.gmdl", "chara/nh00/", "body.gmdl" }, new[] { _body.Path, _body.DataPath, _body.Directory, _body.Filename });
            Assert.Equal(new[] { "", "", "empty.bin" }, new[] { _archive.Files[2].DataPath, _archive.Files[2].Directory, _archive.Files[2].Filename });
            Assert.Equal(new[] { 0x1u, 0x2u, 0x2u }, _archive.Files.ConvertAll(x => x.Flags));
            Assert.Equal(new[] { 700, 2500, 0 }, _archive.Files.ConvertAll(x => x.SizeUncompressed));
            // A plain entry's stored size equals its data length; the empty compressed entry
            // stores nothing, so its size is 0.
            Assert.Equal(new[] { 700, 0 }, new[] { _plain.SizeCompressed, _archive.Files[2].SizeCompressed });
            Assert.True(_body.Compressed && !_plain.Compressed && !_body.HeaderEncrypted);
            Assert.Equal(0x77, _body.ChunkKey);
            Assert.All(_archive.Files, x => Assert.Equal(_path, x.ArchivePath));
            // The first chunk holds one whole kilobyte of the file.
            Assert.Equal(1024, BitConverter.ToInt32(ReadRaw(_path, _body.DataOffset + 4, 4)));
            AssertExtractsTo(_archive, _contents);
        }

        [Fact]
        public void EncryptedMetaDataIsStoredHiddenAndOpenedPlain()
        {
            var _contents = new Dictionary<string, byte[]>();
            string _path = CreateSample(true, _contents);

            EArchive _archive = EARC.Open(_path);
            EArchiveFile _body = _archive.Files[1];

            Assert.True(_archive.EncryptedMetaData);
            Assert.All(_archive.Files, x => Assert.True(x.HeaderEncrypted));
            Assert.Equal(3, _archive.VersionMajor);
            Assert.Equal(2500, _body.SizeUncompressed);
            Assert.Equal(0, _body.DataOffset % 512);
            // The second entry starts at header size 64 plus one entry size of 40. Inside an
            // entry, the uncompressed size is at 0x08, the compressed size at 0x0C and the data
            // offset at 0x18.
            byte[] _entry = ReadRaw(_path, 64 + 40, 40);
            long _key = _archive.MasterKey ^ _archive.ArchiveKey ^ _body.Hash;
            Assert.Equal(_body.SizeUncompressed ^ (int)(_key >> 32), BitConverter.ToInt32(_entry, 0x08));
            Assert.Equal(_body.SizeCompressed ^ (int)_key, BitConverter.ToInt32(_entry, 0x0C));
            Assert.Equal(_body.DataOffset ^ _key, BitConverter.ToInt64(_entry, 0x18));
            // Shows that the stored offset differs from the decoded one, so the key actually
            // changed the bytes.
            Assert.NotEqual(_body.DataOffset, BitConverter.ToInt64(_entry, 0x18));
            // The chunk's second int is its plain length XORed with the low 32 bits of the master
            // key XORed with the entry's ChunkKey.
            Assert.Equal(1024 ^ (int)(_archive.MasterKey ^ _body.ChunkKey), BitConverter.ToInt32(ReadRaw(_path, _body.DataOffset + 4, 4)));
            AssertExtractsTo(_archive, _contents);
        }

        [Fact]
        public void ResavedArchiveKeepsUnchangedEntriesAndTakesReplacedRenamedAndRecompressedOnes()
        {
            var _contents = new Dictionary<string, byte[]>();
            EArchive _archive = EARC.Open(CreateSample(true, _contents));
            // As CreateArchivePage.bOpenArchive_Click builds the list.
            var _files = _archive.Files.ConvertAll(x => new EArchiveFileCreation { ArchivePath = x.ArchivePath, ChunkKey = x.ChunkKey, DataPath = x.DataPath, Flags = x.Flags, Hash = x.Hash, Path = x.Path, SizeUncompressed = x.SizeUncompressed, SizeUncompressedOriginal = x.SizeUncompressed, FilePath = x.Path });
            byte[] _replacement = Bytes(1500, 3);
            // The 700 plain bytes are read from the old archive and written again as a single
            // compressed chunk.
            _files[0].Flags |= 0x2;
            // Only Path changes; FilePath still names the old Path, so the data is still found.
            _files[1].Path = "chara/nh01/body.gmdl";
            _files[2].FilePath = WriteDiskFile("replacement.bin", _replacement);
            // Old data is still decoded with each opened entry's own HeaderEncrypted value of
            // true, while the new archive is written with plain metadata.
            _archive.EncryptedMetaData = false;
            _archive.ChunkSize = 2;
            string _path = p_Dir + "resaved.earc";

            EARC.CreateArchive(_path, _archive, _files);
            EArchive _resaved = EARC.Open(_path);

            Assert.Equal(new[] { "text/plain.txt", "chara/nh01/body.gmdl", "empty.bin" }, _resaved.Files.ConvertAll(x => x.Path));
            Assert.True(_resaved.Files[0].Compressed);
            Assert.False(_resaved.Files[0].HeaderEncrypted);
            Assert.Equal(2u, _resaved.ChunkSize);
            Assert.Equal(2048, BitConverter.ToInt32(ReadRaw(_path, _resaved.Files[1].DataOffset + 4, 4)));
            // Expected contents follow the edits: the renamed entry keeps its old bytes under its
            // new Path, and empty.bin now holds the replacement.
            _contents["chara/nh01/body.gmdl"] = _contents["chara/nh00/body.gmdl"];
            _contents.Remove("chara/nh00/body.gmdl");
            _contents["empty.bin"] = _replacement;
            AssertExtractsTo(_resaved, _contents);
        }

        [Fact]
        public void EveryEntrysDataStartsAtAMultipleOfTheBlockSize()
        {
            var _files = new List<EArchiveFileCreation>();
            for (int i = 0; i < 4; i++)
            {
                // The sizes are 5, 42, 79 and 116 bytes, and odd i sets the compressed flag.
                // BlockSize 48 is not a power of two, which exercises Align's division.
                _files.Add(new EArchiveFileCreation { FilePath = WriteDiskFile(i + ".bin", Bytes(37 * i + 5, i)), Path = i + ".bin", Flags = (uint)(i % 2) * 0x2 });
            }
            EArchive _archive = NewArchive(false);
            _archive.BlockSize = 48;
            string _path = p_Dir + "aligned.earc";

            EARC.CreateArchive(_path, _archive, _files);
            EArchive _opened = EARC.Open(_path);

            // Trace: 64 + 4 × 40 = 224; the four empty DataPaths add 4 bytes, giving 228; the four
            // "n.bin" paths with their terminators add 24, giving 252; aligning to 48 gives 288.
            Assert.Equal(0u, _opened.FileDataOffset % 48);
            Assert.True(_opened.FileDataOffset > _opened.FilePathOffset);
            // Align returns the same position when it is already aligned, so the first entry
            // starts exactly at FileDataOffset.
            Assert.Equal(_opened.FileDataOffset, _opened.Files[0].DataOffset);
            Assert.All(_opened.Files, x => Assert.Equal(0, x.DataOffset % 48));
        }

        [Fact]
        public void OpeningAFileThatIsNotAnArchiveThrows()
        {
            // Only the fourth magic byte differs, and Open compares all four bytes before reading
            // anything else.
            string _path = WriteDiskFile("not.earc", new byte[] { (byte)'C', (byte)'R', (byte)'A', (byte)'G', 0, 0, 0, 0 });

            Assert.Throws<InvalidDataException>(() => EARC.Open(_path));
        }
    }
}
