/*
 * Builds and saves game archives from a WPF page that keeps one EArchive header object (p_Archive)
 * and a list of EArchiveFileCreation entries (p_Files) shown in lvFiles. The list is filled by
 * adding disk files, opening an existing archive, or loading a ".earcinfo" snapshot. Checkboxes
 * and text boxes edit header and per-file flag bits. Save Archive copies the header settings into
 * p_Archive and passes both to EARC.CreateArchive. The two value converters format numbers as hex
 * and booleans as "Yes"/"No" for display.
 */
using ffxvScout.Windows;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Shapes;

using System.Globalization;
using System.IO;
using earc2;

namespace ffxvScout.Pages
{
	/// <summary>
	/// Interaction logic for CreateArchivePage.xaml
	/// </summary>
	public partial class CreateArchivePage : Page
	{
		/// <summary>
		/// Set only by the parameterized constructor.
		/// </summary>
		MainWindow p_Parent = null;
		/// <summary>
		/// Header settings for the archive being built; replaced by New, Open and Load Information,
		/// and written into by Save Archive before it is passed to EARC.CreateArchive.
		/// </summary>
		EArchive p_Archive;
		/// <summary>
		/// Bound directly as lvFiles.ItemsSource; List&lt;T&gt; raises no change notifications, so
		/// every mutation here is followed by lvFiles.Items.Refresh().
		/// </summary>
		List<EArchiveFileCreation> p_Files;

		/// <summary>
		/// Leaves p_Archive and p_Files null, so handlers that touch them need the constructor that
		/// takes the parent window.
		/// </summary>
		public CreateArchivePage()
		{
			InitializeComponent();
		}

		public CreateArchivePage(MainWindow parent)
		{
			InitializeComponent();
			p_Parent = parent;
			p_Archive = new EArchive();
			p_Files = new List<EArchiveFileCreation>();
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{

		}

		/// <summary>
		/// Appends each picked file as a new entry whose compressed and uncompressed sizes both
		/// start at the file's length on disk. Entries already in the list are kept, and picking
		/// the same file twice adds it twice.
		/// </summary>
		private void bAddFiles_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog Dialog = new OpenFileDialog();
			Dialog.Title = "Add File to Archive";
			Dialog.CheckFileExists = true;
			Dialog.CheckPathExists = true;
			Dialog.Multiselect = true;

			if (Dialog.ShowDialog() == true)
			{
				foreach (var file in Dialog.FileNames)
				{
					FileInfo _fileInfo = new FileInfo(file);
					EArchiveFileCreation _file = new EArchiveFileCreation()
					{
						FilePath = file,
						SizeUncompressed = (int)_fileInfo.Length,
						SizeCompressed = (int)_fileInfo.Length
					};

					p_Files.Add(_file);
				}

				// Sorting uses string.CompareTo, which is culture-sensitive, on the disk path.
				// Open Archive and Replace File sort the same way.
				p_Files.Sort((x, y) => x.FilePath.CompareTo(y.FilePath));
				// Reassigning the same list instance does not refresh the view by itself, hence
				// the explicit Refresh.
				lvFiles.ItemsSource = p_Files;
				lvFiles.Items.Refresh();
			}
		}

		/// <summary>
		/// Both numbers are parsed before any dialog opens, so a bad value stops the save before a
		/// location is chosen. Nothing is written to p_Archive until the user has confirmed a
		/// target file.
		/// </summary>
		private void bSaveArchive_Click(object sender, RoutedEventArgs e)
		{
			uint _blockSize;
			uint _chunkSize;
			// Block size is in bytes and chunk size in kilobytes, per the messages.
			if (!uint.TryParse(txtbBlockSize.Text, out _blockSize))
			{
				MessageBox.Show("Unable to parse block size. Please enter the block size alignment in bytes.", "Error Creating Archive", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			if (!uint.TryParse(txtbChunkSize.Text, out _chunkSize))
			{
				MessageBox.Show("Unable to parse chunk size. Please enter the chunk size for compressed files in kilobytes.", "Error Creating Archive", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			bool _encryptHeaders = ckbEncryptFileHeaders.IsChecked ?? false;
			bool _ffxvBinMod = ckbFFXVBinMod.IsChecked ?? false;
			bool _hasLooseData = ckbHasLooseData.IsChecked ?? false;
			bool _hasLocaleData = ckbHasLocaleData.IsChecked ?? false;
			bool _debugArchive = ckbDebugArchive.IsChecked ?? false;

			SaveFileDialog Dialog = new SaveFileDialog();
			Dialog.CheckPathExists = true;
			Dialog.Title = "Location to Save Archive";

			if (Dialog.ShowDialog() != true)
			{
				return;
			}

			// The path match is an exact string compare, so the same file reached through a
			// different spelling or casing is not caught here.
			if (Dialog.FileName == p_Archive.ArchivePath)
			{
				MessageBox.Show("You cannot save over the archive you're pulling information from as the data of each unmodified file needs to be read from there.\n\nPlease select a different file name to save as, or overwrite a different archive.", "Error Saving Archive", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// Version is fixed at 3.20 whatever the opened archive held.
			p_Archive.VersionMajor = 3;
			p_Archive.VersionMinor = 20;
			p_Archive.BlockSize = _blockSize;
			p_Archive.ChunkSize = _chunkSize;
			p_Archive.EncryptedMetaData = _encryptHeaders;
			// Archive flag bits are 0x1 loose data, 0x2 locale data, 0x4 debug, 0x8 bin mod,
			// matching how bOpenArchive_Click sets the checkboxes. These four bits are cleared and
			// set from the checkboxes; other bits of the existing Flags value are kept.
			p_Archive.Flags &= ~0xFu;
			if (_ffxvBinMod)
			{
				p_Archive.Flags |= 0x8;
			}
			if (_hasLooseData)
			{
				p_Archive.Flags |= 0x1;
			}
			if (_hasLocaleData)
			{
				p_Archive.Flags |= 0x2;
			}
			if (_debugArchive)
			{
				p_Archive.Flags |= 0x4;
			}

			// p_Files is passed in its current sorted order, along with the header just filled in.
			EARC.CreateArchive(Dialog.FileName, p_Archive, p_Files);
		}

		/// <summary>
		/// Dumps an existing archive's header and per-file metadata into a binary
		/// "&lt;name&gt;.earcinfo" file, and extracts every file into
		/// "&lt;name&gt;.earcinfo.files\". bLoadArchiveInformation_Click reads this layout back
		/// field by field, so the order of writes here must match the order of reads there.
		/// </summary>
		private void bSaveArchiveInformation_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog Dialog = new OpenFileDialog();
			Dialog.Title = "Select an Archive to Save Information From";
			Dialog.CheckFileExists = true;
			Dialog.CheckPathExists = true;
			Dialog.Multiselect = false;

			if (Dialog.ShowDialog() != true)
			{
				return;
			}

			EArchive _archive = EARC.Open(Dialog.FileName);
			// Keeps only the part after the last backslash, so both outputs land in the process's
			// current directory rather than beside the source archive.
			string _fileName = Dialog.FileName.Substring(Dialog.FileName.LastIndexOf("\\") + 1);
			using (Stream _infoStream = File.Create(_fileName + ".earcinfo"))
			{
				using (BinaryWriter _writer = new BinaryWriter(_infoStream))
				{
					// Header fields are written in a fixed order. FileCount is the loop bound the
					// loader trusts, and it is followed by one record for each entry in Files.
					_writer.Write(_archive.ArchiveKey);
					_writer.Write(_archive.BlockSize);
					_writer.Write(_archive.ChunkSize);
					_writer.Write(_archive.EncryptedMetaData);
					_writer.Write(_archive.FileCount);
					_writer.Write(_archive.FileDataOffset);
					_writer.Write(_archive.FileDataPathOffset);
					_writer.Write(_archive.FileHeaderOffset);
					_writer.Write(_archive.FilePathOffset);
					_writer.Write(_archive.Flags);
					_writer.Write(_archive.MasterKey);

					Directory.CreateDirectory(_fileName + ".earcinfo.files");

					foreach (var file in _archive.Files)
					{
						// Extracts the file before its record is written, so a failed extraction
						// throws out of the using blocks with a partial info file.
						EARC.ExtractFile(_archive, file, _fileName + ".earcinfo.files\\");

						_writer.Write(file.ChunkKey);
						_writer.Write(file.Compressed);

						_writer.Write(file.DataOffset);
						// Write(byte[]) adds no length prefix, so a zero byte terminates the
						// string for the loader's byte loop. For example, "a.txt" becomes five
						// bytes and then 0.
						_writer.Write(Encoding.UTF8.GetBytes(file.DataPath));
						_writer.Write(byte.MinValue);

						_writer.Write(file.DataPathOffset);
						_writer.Write(file.Encrypted);
						_writer.Write(file.Flags);
						_writer.Write(file.Hash);
						_writer.Write(file.HeaderEncrypted);
						_writer.Write(file.Locale);
						_writer.Write(file.LocalizeType);

						_writer.Write(Encoding.UTF8.GetBytes(file.Path));
						_writer.Write(byte.MinValue);

						_writer.Write(file.PathOffset);
						_writer.Write(file.SizeUncompressed);
					}
				}
			}
		}

		/// <summary>
		/// The user picks the ".earcinfo" file itself. Entries are rebuilt from it and each
		/// FilePath points into the sibling ".files" folder that the save step extracted into.
		/// </summary>
		private void bLoadArchiveInformation_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog Dialog = new OpenFileDialog();
			Dialog.Title = "Load Archive Information";
			Dialog.CheckFileExists = true;
			Dialog.CheckPathExists = true;

			if (Dialog.ShowDialog() != true)
			{
				return;
			}

			EArchive _archive = new EArchive();
			List<EArchiveFileCreation> _files;
			// For example, picking "C:\x\data.earc.earcinfo" gives
			// "C:\x\data.earc.earcinfo.files\". The trailing backslash stops a sibling folder such
			// as "...files2" from passing the prefix test below.
			string _filesFolder = System.IO.Path.GetFullPath(Dialog.FileName + ".files\\");
			using (Stream _infoStream = File.OpenRead(Dialog.FileName))
			{
				using (BinaryReader _reader = new BinaryReader(_infoStream))
				{
					// Reads use fixed-width types in the same order the save step writes them. A
					// truncated file makes BinaryReader throw EndOfStreamException.
					_archive.ArchiveKey = _reader.ReadInt64();
					_archive.BlockSize = _reader.ReadUInt32();
					_archive.ChunkSize = _reader.ReadUInt32();
					_archive.EncryptedMetaData = _reader.ReadBoolean();
					_archive.FileCount = _reader.ReadInt32();
					_archive.FileDataOffset = _reader.ReadUInt32();
					_archive.FileDataPathOffset = _reader.ReadUInt32();
					_archive.FileHeaderOffset = _reader.ReadUInt32();
					_archive.FilePathOffset = _reader.ReadUInt32();
					_archive.Flags = _reader.ReadUInt32();
					// MasterKey, which the loaded archive does not take.
					_reader.ReadInt64();
					_archive.Files = new List<EArchiveFile>();
					_files = new List<EArchiveFileCreation>();

					// Runs FileCount times. A count of zero yields an empty list and still
					// replaces the current archive.
					for (int i = 0; i < _archive.FileCount; i++)
					{
						EArchiveFileCreation _fileCreation = new EArchiveFileCreation();

						_fileCreation.ChunkKey = _reader.ReadUInt16();
						// Compressed, which Flags already holds.
						_reader.ReadBoolean();

						_fileCreation.DataOffset = _reader.ReadInt64();

						List<byte> _dataPathBytes = new List<byte>();
						// Collects bytes up to the zero terminator the save step writes after each
						// string, then decodes them as UTF-8.
						while (true)
						{
							byte _charRead = _reader.ReadByte();
							if (_charRead == byte.MinValue)
								break;
							_dataPathBytes.Add(_charRead);
						}

						_fileCreation.DataPath = Encoding.UTF8.GetString(_dataPathBytes.ToArray());
						_fileCreation.DataPathOffset = _reader.ReadUInt32();

						// Encrypted, which Flags already holds.
						_reader.ReadBoolean();

						_fileCreation.Flags = _reader.ReadUInt32();
						_fileCreation.Hash = _reader.ReadInt64();
						_fileCreation.HeaderEncrypted = _reader.ReadBoolean();
						_fileCreation.Locale = _reader.ReadByte();
						_fileCreation.LocalizeType = _reader.ReadByte();

						List<byte> _pathBytes = new List<byte>();
						while (true)
						{
							byte _charRead = _reader.ReadByte();
							if (_charRead == byte.MinValue)
								break;
							_pathBytes.Add(_charRead);
						}

						_fileCreation.Path = Encoding.UTF8.GetString(_pathBytes.ToArray());
						_fileCreation.PathOffset = _reader.ReadUInt32();

						_fileCreation.SizeUncompressed = _reader.ReadInt32();

						// GetFullPath resolves ".." segments, so a stored Path that climbs out of
						// the files folder is caught here. The whole load is abandoned and
						// p_Archive, p_Files and the list are left as they were.
						string _fullFilePath = System.IO.Path.GetFullPath(_filesFolder + _fileCreation.Path);
						if (!_fullFilePath.StartsWith(_filesFolder, StringComparison.OrdinalIgnoreCase))
						{
							MessageBox.Show("The archive information contains a file path outside of its files folder:\n\n" + _fileCreation.Path, "Error Loading Archive Information", MessageBoxButton.OK, MessageBoxImage.Error);
							return;
						}

						// Built from the dialog path rather than _fullFilePath, so it keeps any
						// relative segments that passed the check.
						_fileCreation.FilePath = Dialog.FileName + ".files\\" + _fileCreation.Path;
						_archive.Files.Add(_fileCreation);
						_files.Add(_fileCreation);
					}
				}
			}
			// The page state is swapped only after every record has been read and validated.
			p_Archive = _archive;
			p_Files = _files;
			ShowArchiveSettings();
			lvFiles.ItemsSource = p_Files;
			lvFiles.Items.Refresh();
		}

		/// <summary>
		/// Enables per-file editing for the first selected item. The flag checkboxes are then set
		/// from its bits while cpFile.Tag is true, so the Checked handlers they fire do not write
		/// back into Flags.
		/// </summary>
		private void lvFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (lvFiles.SelectedItems.Count <= 0)
			{
				gbFileSettings.IsEnabled = false;
				bReplaceFile.IsEnabled = false;
				return;
			}

			gbFileSettings.IsEnabled = true;
			bReplaceFile.IsEnabled = true;

			// Bit layout: 0x1 autoload, 0x2 compressed, 0x4 reference, 0x8 no-archive, 0x10
			// patched, 0x20 patched-deleted, 0x40 encrypted.
			var _file = lvFiles.SelectedItems[0] as EArchiveFileCreation;
			uint _flags = _file.Flags;

			cpFile.DataContext = _file;
			// Tag must be true before the checkboxes change and false afterwards; UpdateFlags
			// casts it to bool and uses it as the suppress switch.
			cpFile.Tag = true;
			ckbAutoload.IsChecked = (_flags & 0x1) != 0;
			ckbCompressed.IsChecked = (_flags & 0x2) != 0;
			ckbReference.IsChecked = (_flags & 0x4) != 0;
			ckbNoArchive.IsChecked = (_flags & 0x8) != 0;
			ckbPatched.IsChecked = (_flags & 0x10) != 0;
			ckbPatchedDeleted.IsChecked = (_flags & 0x20) != 0;
			ckbEncrypted.IsChecked = (_flags & 0x40) != 0;
			cpFile.Tag = false;
		}

		/// <summary>
		/// Writes straight into the bound entry, so the list shows the new Path after its next
		/// refresh.
		/// </summary>
		private void txtbPath_TextChanged(object sender, TextChangedEventArgs e)
		{
			(cpFile.DataContext as EArchiveFileCreation).Path = txtbPath.Text;
		}

		private void txtbDataPath_TextChanged(object sender, TextChangedEventArgs e)
		{
			(cpFile.DataContext as EArchiveFileCreation).DataPath = txtbDataPath.Text;
		}

		/// <summary>
		/// Sets or clears one bit when edits are not suppressed, and always refreshes the binary
		/// display.
		/// </summary>
		private void UpdateFlags(EArchiveFileCreation file, uint flag, bool check)
		{
			if ((bool)cpFile.Tag == false)
			{
				if (check)
				{
					file.Flags |= flag;
				}
				else
				{
					file.Flags &= ~flag;
				}
			}
			// Shows at least eight binary digits. For example, Flags 0x12 gives "10010", padded to
			// "00010010"; values above 0xFF show more digits.
			tbFlags.Text = Convert.ToString(file.Flags, 2).PadLeft(8, '0');
		}

		/// <summary>
		/// Each flag handler passes its own bit. The bit follows the box's current IsChecked, so it
		/// is set when the box is checked and cleared otherwise.
		/// </summary>
		private void ckbAutoload_Checked(object sender, RoutedEventArgs e)
		{
			EArchiveFileCreation _file = cpFile.DataContext as EArchiveFileCreation;
			bool _checked = ckbAutoload.IsChecked ?? false;
			UpdateFlags(_file, 0x1, _checked);
		}

		private void ckbCompressed_Checked(object sender, RoutedEventArgs e)
		{
			EArchiveFileCreation _file = cpFile.DataContext as EArchiveFileCreation;
			bool _checked = ckbCompressed.IsChecked ?? false;
			UpdateFlags(_file, 0x2, _checked);
		}

		private void ckbReference_Checked(object sender, RoutedEventArgs e)
		{
			EArchiveFileCreation _file = cpFile.DataContext as EArchiveFileCreation;
			bool _checked = ckbReference.IsChecked ?? false;
			UpdateFlags(_file, 0x4, _checked);
		}

		private void ckbNoArchive_Checked(object sender, RoutedEventArgs e)
		{
			EArchiveFileCreation _file = cpFile.DataContext as EArchiveFileCreation;
			bool _checked = ckbNoArchive.IsChecked ?? false;
			UpdateFlags(_file, 0x8, _checked);
		}

		private void ckbPatched_Checked(object sender, RoutedEventArgs e)
		{
			EArchiveFileCreation _file = cpFile.DataContext as EArchiveFileCreation;
			bool _checked = ckbPatched.IsChecked ?? false;
			UpdateFlags(_file, 0x10, _checked);
		}

		private void ckbPatchedDeleted_Checked(object sender, RoutedEventArgs e)
		{
			EArchiveFileCreation _file = cpFile.DataContext as EArchiveFileCreation;
			bool _checked = ckbPatchedDeleted.IsChecked ?? false;
			UpdateFlags(_file, 0x20, _checked);
		}

		private void ckbEncrypted_Checked(object sender, RoutedEventArgs e)
		{
			EArchiveFileCreation _file = cpFile.DataContext as EArchiveFileCreation;
			bool _checked = ckbEncrypted.IsChecked ?? false;
			UpdateFlags(_file, 0x40, _checked);
		}

		/// <summary>
		/// Resets to an empty archive with default block size 512 and chunk size 128. The list is
		/// cleared in place, so lvFiles still points at it and only needs Refresh.
		/// </summary>
		private void bNewArchive_Click(object sender, RoutedEventArgs e)
		{
			p_Archive = new EArchive();
			p_Files.Clear();
			lvFiles.Items.Refresh();

			txtbBlockSize.Text = "512";
			txtbChunkSize.Text = "128";
			ckbEncryptFileHeaders.IsChecked = false;
			ckbFFXVBinMod.IsChecked = false;
			ckbHasLocaleData.IsChecked = false;
			ckbHasLooseData.IsChecked = false;
			ckbDebugArchive.IsChecked = false;
		}

		private void bRemoveFiles_Click(object sender, RoutedEventArgs e)
		{
			if (lvFiles.SelectedItems.Count <= 0)
			{
				return;
			}

			// Each selected entry is removed from p_Files by reference.
			for (int i = 0; i < lvFiles.SelectedItems.Count; i++)
			{
				var _file = lvFiles.SelectedItems[i] as EArchiveFileCreation;
				p_Files.Remove(_file);
			}

			lvFiles.ItemsSource = p_Files;
			lvFiles.Items.Refresh();
		}

		/// <summary>
		/// Copies DataPath, Flags and Path from an entry the user picks in another archive onto the
		/// first selected entry. The entry's disk path and sizes stay as they were.
		/// </summary>
		private void bCloneFile_Click(object sender, RoutedEventArgs e)
		{
			if (lvFiles.SelectedItems.Count <= 0)
			{
				return;
			}

			OpenFileDialog Dialog = new OpenFileDialog();
			Dialog.Title = "Load Archive Information";
			Dialog.CheckFileExists = true;
			Dialog.CheckPathExists = true;

			if (Dialog.ShowDialog() != true)
			{
				return;
			}

			// Only the Files list of the opened archive is handed to the picker window. A
			// cancelled dialog changes nothing.
			CloneMetaDataWindow _window = new CloneMetaDataWindow(EARC.Open(Dialog.FileName).Files);
			if (_window.ShowDialog() != true)
			{
				return;
			}

			var _file = lvFiles.SelectedItems[0] as EArchiveFileCreation;
			var _clone = _window.SelectedFile;

			_file.DataPath = _clone.DataPath;
			_file.Flags = _clone.Flags;
			_file.Path = _clone.Path;
			lvFiles.Items.Refresh();
		}

		/// <summary>
		/// Loads an archive and turns each of its files into a creation entry that copies its
		/// metadata. The header checkboxes and text boxes are refreshed through
		/// ShowArchiveSettings.
		/// </summary>
		private void bOpenArchive_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog Dialog = new OpenFileDialog();
			Dialog.Title = "Open Existing Archive";
			Dialog.CheckFileExists = true;
			Dialog.CheckPathExists = true;

			if (Dialog.ShowDialog() != true)
			{
				return;
			}

			EArchive _archive = EARC.Open(Dialog.FileName);
			p_Archive = _archive;

			ShowArchiveSettings();

			// A new list replaces p_Files, so ItemsSource is reassigned below.
			p_Files = new List<EArchiveFileCreation>();
			foreach (var _f in _archive.Files)
			{
				EArchiveFileCreation _fileCreation = new EArchiveFileCreation();
				_fileCreation.ArchivePath = _f.ArchivePath;
				_fileCreation.ChunkKey = _f.ChunkKey;
				_fileCreation.DataPath = _f.DataPath;
				_fileCreation.Flags = _f.Flags;
				_fileCreation.Hash = _f.Hash;
				_fileCreation.Path = _f.Path;
				_fileCreation.SizeUncompressed = _f.SizeUncompressed;
				_fileCreation.SizeUncompressedOriginal = _f.SizeUncompressed;
				// FilePath here holds the in-archive Path, not a disk path, and ArchivePath is
				// copied alongside it. The save step's message says data for unmodified files is
				// read from that source archive.
				_fileCreation.FilePath = _f.Path;

				p_Files.Add(_fileCreation);
			}

			p_Files.Sort((x, y) => x.FilePath.CompareTo(y.FilePath));
			lvFiles.ItemsSource = p_Files;
			lvFiles.Items.Refresh();
		}

		// Shows p_Archive's header values in the Archive Settings boxes, which Save Archive reads back.
		private void ShowArchiveSettings()
		{
			txtbBlockSize.Text = p_Archive.BlockSize.ToString();
			txtbChunkSize.Text = p_Archive.ChunkSize.ToString();
			ckbEncryptFileHeaders.IsChecked = p_Archive.EncryptedMetaData;
			ckbFFXVBinMod.IsChecked = (p_Archive.Flags & 0x8) != 0;
			ckbHasLooseData.IsChecked = (p_Archive.Flags & 0x1) != 0;
			ckbHasLocaleData.IsChecked = (p_Archive.Flags & 0x2) != 0;
			ckbDebugArchive.IsChecked = (p_Archive.Flags & 0x4) != 0;
		}

		/// <summary>
		/// The button is enabled only while SelectionChanged sees at least one selected item, which
		/// is what lets SelectedItems[0] be read without a check.
		/// </summary>
		private void bReplaceFile_Click(object sender, RoutedEventArgs e)
		{
			// The selected entry keeps its archive Path and Flags, and only its source file and
			// sizes change. All three size fields take the new file's length.
			var _file = lvFiles.SelectedItems[0] as EArchiveFileCreation;

			OpenFileDialog Dialog = new OpenFileDialog();
			Dialog.Title = "Select File to Replace";
			Dialog.CheckFileExists = true;
			Dialog.CheckPathExists = true;

			if (Dialog.ShowDialog() != true)
			{
				return;
			}

			FileInfo _info = new FileInfo(Dialog.FileName);
			_file.FilePath = Dialog.FileName;
			_file.SizeUncompressed = (int)_info.Length;
			_file.SizeCompressed = (int)_info.Length;
			_file.SizeUncompressedOriginal = (int)_info.Length;

			p_Files.Sort((x, y) => x.FilePath.CompareTo(y.FilePath));
			lvFiles.Items.Refresh();
		}
	}

	/// <summary>
	/// Formats a number as lowercase hex with a "0x" prefix; for example, 255 becomes "0xff".
	/// </summary>
	public class NumberToHexConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The value goes through ToString and long.Parse, so any type whose text is a decimal
			// integer works.
			return "0x"+ long.Parse(value.ToString()).ToString("x");
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Parses the text as hexadecimal digits into a long; for example, "ff" gives 255.
			return long.Parse(value as string, NumberStyles.HexNumber);
		}
	}

	/// <summary>
	/// Shows a bool as "Yes" or "No".
	/// </summary>
	public class BoolToEnglishConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if ((bool)value == false)
				return "No";

			return "Yes";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only the exact, case-sensitive text "Yes" maps back to true; anything else,
			// including null, gives false.
			return value as string == "Yes";
		}
	}
}
