/*
 * Builds a container ROM that holds SPC files, through a Windows Forms window or a command-line
 * mode. The container has an 8-byte marker on a 256-byte boundary, followed by a table of 1024
 * little-endian uint32 offsets, and each nonzero offset points to a record. A record is a 64-byte
 * zero-padded name followed by the raw file bytes. ParseRom finds the marker, FixupRom appends a
 * new empty table when the marker is missing, and OpenContainer stores headerPos and openRomName,
 * which every later operation reads. Adding a file appends a record and fills the first zero slot;
 * deleting or clearing rebuilds everything after the bytes that precede the marker.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace GbaSPCBuilder
{
	/// <summary>
	/// Main window for adding SPC files to the ROM.
	/// </summary>
	public class SPCRomBuilder : System.Windows.Forms.Form
	{

		private System.Windows.Forms.Button addFiles;
		private System.Windows.Forms.ListView fileList;
		private System.Windows.Forms.ColumnHeader spcFilename;
		private System.Windows.Forms.ColumnHeader spcSize;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button browse;
		private System.Windows.Forms.TextBox spcRomPath;
		private System.Windows.Forms.Button deleteFiles;

		// The number of elements in the header in the ROM
		int numHeaderElements = 1024;

		// The offset of the header in the ROM
		int headerPos = -1;

		// The name of the ROM that we are viewing
		string openRomName = null;

		/// <summary>
		/// Initialize joins this name to the current directory. In command-line mode it is set from
		/// -file before Initialize runs.
		/// </summary>
		public string DefaultRomName
		{
			get
			{
				return defaultRomName;
			}
			set
			{
				defaultRomName = value;
			}
		}

		// The default name of the ROM
		string defaultRomName = "pocketspc.arm9";

		// The header to check for in the ROM
		byte[] header = { 0x7b,0x9a,0x8f,0x24,0xc9,0xf3,0x09,0xff };

		private System.Windows.Forms.Button clearFiles;
		private System.Windows.Forms.Button loadPlaylist;
		private System.Windows.Forms.Button savePlaylist;
		private System.Windows.Forms.Button addDirectory;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public SPCRomBuilder()
		{
			InitializeComponent();

			// Details view is needed for the Filename and Size columns to appear.
			fileList.View = View.Details;
			fileList.FullRowSelect = true;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.addFiles = new System.Windows.Forms.Button();
			this.fileList = new System.Windows.Forms.ListView();
			this.spcFilename = new System.Windows.Forms.ColumnHeader();
			this.spcSize = new System.Windows.Forms.ColumnHeader();
			this.deleteFiles = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.spcRomPath = new System.Windows.Forms.TextBox();
			this.browse = new System.Windows.Forms.Button();
			this.clearFiles = new System.Windows.Forms.Button();
			this.loadPlaylist = new System.Windows.Forms.Button();
			this.savePlaylist = new System.Windows.Forms.Button();
			this.addDirectory = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// addFiles
			// 
			this.addFiles.Location = new System.Drawing.Point(8, 256);
			this.addFiles.Name = "addFiles";
			this.addFiles.TabIndex = 0;
			this.addFiles.Text = "Add Files";
			this.addFiles.Click += new System.EventHandler(this.addFiles_Click);
			// 
			// fileList
			// 
			this.fileList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					   this.spcFilename,
																					   this.spcSize});
			this.fileList.Location = new System.Drawing.Point(8, 40);
			this.fileList.Name = "fileList";
			this.fileList.Size = new System.Drawing.Size(392, 208);
			this.fileList.TabIndex = 1;
			// 
			// spcFilename
			// 
			this.spcFilename.Text = "Filename";
			this.spcFilename.Width = 250;
			// 
			// spcSize
			// 
			this.spcSize.Text = "Size";
			this.spcSize.Width = 100;
			// 
			// deleteFiles
			// 
			this.deleteFiles.Location = new System.Drawing.Point(8, 288);
			this.deleteFiles.Name = "deleteFiles";
			this.deleteFiles.TabIndex = 2;
			this.deleteFiles.Text = "Delete Files";
			this.deleteFiles.Click += new System.EventHandler(this.deleteFiles_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(64, 20);
			this.label1.TabIndex = 3;
			this.label1.Text = "SPC Rom:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// spcRomPath
			// 
			this.spcRomPath.Location = new System.Drawing.Point(80, 8);
			this.spcRomPath.Name = "spcRomPath";
			this.spcRomPath.Size = new System.Drawing.Size(248, 20);
			this.spcRomPath.TabIndex = 4;
			this.spcRomPath.Text = "";
			// 
			// browse
			// 
			this.browse.Location = new System.Drawing.Point(328, 8);
			this.browse.Name = "browse";
			this.browse.Size = new System.Drawing.Size(75, 20);
			this.browse.TabIndex = 5;
			this.browse.Text = "Browse";
			this.browse.Click += new System.EventHandler(this.browse_Click);
			// 
			// clearFiles
			// 
			this.clearFiles.Location = new System.Drawing.Point(328, 256);
			this.clearFiles.Name = "clearFiles";
			this.clearFiles.TabIndex = 6;
			this.clearFiles.Text = "Clear Files";
			this.clearFiles.Click += new System.EventHandler(this.clearFiles_Click);
			// 
			// loadPlaylist
			// 
			this.loadPlaylist.Enabled = false;
			this.loadPlaylist.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.loadPlaylist.Location = new System.Drawing.Point(88, 256);
			this.loadPlaylist.Name = "loadPlaylist";
			this.loadPlaylist.TabIndex = 7;
			this.loadPlaylist.Text = "Load Playlist";
			this.loadPlaylist.Click += new System.EventHandler(this.loadPlaylist_Click);
			// 
			// savePlaylist
			// 
			this.savePlaylist.Enabled = false;
			this.savePlaylist.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.savePlaylist.Location = new System.Drawing.Point(88, 288);
			this.savePlaylist.Name = "savePlaylist";
			this.savePlaylist.TabIndex = 8;
			this.savePlaylist.Text = "Save Playlist";
			this.savePlaylist.Click += new System.EventHandler(this.savePlaylist_Click);
			// 
			// addDirectory
			// 
			this.addDirectory.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.addDirectory.Location = new System.Drawing.Point(168, 256);
			this.addDirectory.Name = "addDirectory";
			this.addDirectory.Size = new System.Drawing.Size(88, 23);
			this.addDirectory.TabIndex = 9;
			this.addDirectory.Text = "Add Directory";
			this.addDirectory.Click += new System.EventHandler(this.addDirectory_Click);
			// 
			// SPCRomBuilder
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(408, 322);
			this.Controls.Add(this.addDirectory);
			this.Controls.Add(this.savePlaylist);
			this.Controls.Add(this.loadPlaylist);
			this.Controls.Add(this.clearFiles);
			this.Controls.Add(this.browse);
			this.Controls.Add(this.spcRomPath);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.deleteFiles);
			this.Controls.Add(this.fileList);
			this.Controls.Add(this.addFiles);
			this.Name = "SPCRomBuilder";
			this.Text = "PocketSPCRomBuilder";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{

			SPCRomBuilder builder = new SPCRomBuilder();

			// With no arguments the window opens; otherwise the form is never shown.
			if (args.Length == 0)
			{
				Application.Run(builder);
				return;
			}

			int pos = 0;

			// -file is only recognised as the first argument, and it must be followed by the ROM
			// name.
			if (args[pos] == "-file")
			{
				// Needs the ROM name after -file.
				if (args.Length < pos+2)
				{
					Console.WriteLine("Need filename");
					return;
				}

				builder.DefaultRomName = args[pos+1];
				pos += 2;
			}

			Console.WriteLine("PocketSPC builder v1.0");
			Console.WriteLine("Adding SPC's to '" + builder.DefaultRomName + "'");

			// Every argument after -add is a file pattern, matched with wildcards in the current
			// directory.
			if (pos < args.Length && args[pos] == "-add")
			{
				if (args.Length < pos+2)
				{
					Console.WriteLine("Need filename");
					return;
				}

				// Opens the ROM with autoFixup set, so a missing table is added without prompting;
				// openRomName stays null if the open failed.
				builder.Initialize();
				if (builder.openRomName == null)
					return;

				for (int i=pos+1; i<args.Length; i++)
				{
					DirectoryInfo dir = new DirectoryInfo(Environment.CurrentDirectory);
					FileInfo []flist = dir.GetFiles(args[i]);

					foreach (FileInfo finfo in flist)
					{
						Console.WriteLine("Adding: " + finfo.Name);
						builder.AddFileToEnd(finfo.FullName);
					}
				}
			}
		}

		public void AddFileToEnd(string filename)
		{
			FileInfo info = new FileInfo(filename);
			FileStream finst = info.OpenRead();
			FileStream romFinst = new FileStream(openRomName, FileMode.Append);
			// The file length before appending becomes the new record's offset, and that offset is
			// what gets stored in the table.
			int dataStart = (int)romFinst.Length;

			// Write name
			string spcName = info.Name;
			// Strips a four-character extension: "song.spc" becomes "song", and ".spc" becomes an
			// empty name.
			if (spcName.Length - 4 >= 0 && spcName[spcName.Length-4] == '.')
				spcName = spcName.Substring(0, spcName.Length-4);

			// Write out filename
			int pos;
			// Writes exactly 63 name bytes, cutting longer names and padding shorter ones with
			// zeros, so that with the terminator the name field is always 64 bytes. Each char
			// keeps only its low 8 bits.
			for (pos = 0; pos < 0x3F; pos++)
			{
				if (pos >= spcName.Length)
					romFinst.WriteByte(0);
				else
					romFinst.WriteByte((byte)spcName[pos]);
			}
			
			// Write terminator
			romFinst.WriteByte(0);

			// Write file data
			byte [] inData = new byte[finst.Length];
			finst.Read(inData, 0, (int)finst.Length);
			romFinst.Write(inData, 0, (int)finst.Length);
			romFinst.Close();

			// Write an entry in the file header
			romFinst = new FileStream(openRomName, FileMode.Open);
			BinaryReader romBr = new BinaryReader(romFinst);
			BinaryWriter romBw = new BinaryWriter(romFinst);

			// A zero slot marks the end of the list. A record never starts at 0 because it always
			// follows the marker and table. If all 1024 slots are nonzero, the loop ends without
			// writing an offset.
			for (int i=0; i<numHeaderElements; i++)
			{
				romFinst.Seek(headerPos + 8 + i*4, SeekOrigin.Begin);
				uint val = romBr.ReadUInt32();
				if (val == 0)
				{
					romFinst.Seek(headerPos + 8 + i*4, SeekOrigin.Begin);
					romBw.Write((uint)dataStart);

					break;
				}
			}

			romFinst.Close();
			finst.Close();
		}

		private void addFiles_Click(object sender, System.EventArgs e)
		{
			// Every file operation needs a container opened by OpenContainer first.
			if (openRomName == null)
				return;

			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Filter = "SPC files (*.spc)|*.spc|All files (*.*)|*.*";
			ofd.Multiselect = true;

			if (ofd.ShowDialog(this) == DialogResult.OK)
			{
				foreach (string filename in ofd.FileNames)
					AddFileToEnd(filename);
			}

			DisplayFiles();
		}

		int FixupRom(string romName)
		{
			FileStream fs = new FileStream(romName, FileMode.Append);
			int inFileLen = (int)fs.Length;
			// Pads the file to a multiple of 256 so ParseRom can find the marker. For example, a
			// length of 1000 gives 1000 % 256 = 232, which adds 24 bytes and puts the marker at
			// 1024.
			int align = (inFileLen  % 256);
			if (align != 0)
				align = 256-align;

			int i;
			for (i=0; i<align; i++)
				fs.WriteByte(0);

			// Returns the marker's offset. The 1024 slots after it, 4096 bytes, start zeroed,
			// meaning the list is empty.
			int outDataStart = (int)fs.Length;
			for (i=0; i<8; i++)
				fs.WriteByte(header[i]);

			for (i=0; i<numHeaderElements; i++)
			{
				fs.WriteByte(0);
				fs.WriteByte(0);
				fs.WriteByte(0);
				fs.WriteByte(0);
			}

			fs.Close();

			return outDataStart;
		}

		// Parses the ROM
		int ParseRom(string romName)
		{
			// Open the stream
			FileStream fs = new FileStream(romName, FileMode.Open);

			int maxLength = (int)fs.Length;
			int result = -1;
			// Checks only 256-byte boundaries, matching FixupRom, and returns the first match or
			// -1 if there is none.
			for (int i=0; i<maxLength; i+=256)
			{
				// Stops before a partial 8-byte window at the end of the file.
				if ((i + 8) > maxLength)
					break;

				bool headerFound = true;
				fs.Seek(i, SeekOrigin.Begin);

				for (int j=0; j<8; j++)
				{
					if (fs.ReadByte() != header[j])
					{
						headerFound = false;
						break;
					}
				}

				if (headerFound)
				{
					result = i;
					break;
				}
			}

			fs.Close();
			return result;
		}

		void DisplayFiles()
		{
			// Empty the fileList
			fileList.Items.Clear();

			FileStream fs = new FileStream(openRomName, FileMode.Open);
			BinaryReader br = new BinaryReader(fs);

			// Lists slots in order until the first zero slot, so the item index equals the slot
			// index, and deleteFiles_Click depends on that.
			for (int i=0; i<numHeaderElements; i++)
			{
				br.BaseStream.Seek(headerPos + 8 + i*4, SeekOrigin.Begin);
				
				// Read in the file data offset
				uint fileStart = br.ReadUInt32();
				if (fileStart == 0)
					break;

				// Seek to the file start position from the beginning
				br.BaseStream.Seek(fileStart, SeekOrigin.Begin);

				// Build the filename string
				string filename = "";
				int c;
				// Reads at most 64 name bytes and stops at the first zero.
				for (int j=0; j<64; j++)
				{
					c = br.BaseStream.ReadByte();
					if (c == 0)
						break;

					filename += (char)c;
				}

				ListViewItem li = new ListViewItem(new string[] {filename,  "-"} );
				fileList.Items.Add(li);
			}

			// Closing the reader also closes its FileStream.
			br.Close();
		}

		bool OpenContainer(string romName, bool autoFixup)
		{
			try
			{
				// Only FileNotFoundException is caught below; any other I/O error passes to the
				// caller.
				int dataHeaderStart = ParseRom(romName);
				if (dataHeaderStart == -1)
				{
					// Ask user if we should fix the ROM
					bool fixRom = true;
					// Callers pass autoFixup as true to add the table without asking the user.
					if (autoFixup == false)
					{
						if (MessageBox.Show("Do you want to add a header to the selected file?", "Request to modify file", MessageBoxButtons.YesNo) == DialogResult.No)
							fixRom = false;
					}

					if (fixRom)
					{
						dataHeaderStart = FixupRom(romName);
					}
					else
					{
						return false;
					}
				}

				// Both fields must be set before DisplayFiles, because it reads them.
				headerPos = dataHeaderStart;
				openRomName = romName;

				spcRomPath.Text = openRomName;

				DisplayFiles();

				return true;
			}
			catch (FileNotFoundException)
			{
				spcRomPath.Text = "Unable to locate " + romName + ".  It needs to be in the same directory as this program";
				return false;
			}
		}

		public void Initialize()
		{
			// Looks in the current directory, which can differ from the program's own directory.
			string searchRom = Environment.CurrentDirectory + "\\" + defaultRomName;

			if (OpenContainer(searchRom, true) == false)
				Console.WriteLine("Unable to locate: " + searchRom);
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			Initialize();
		}

		private void browse_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Filter = "NDS cart files (*.gba)|*.gba|All files (*.*)|*.*";

			if (ofd.ShowDialog (this) == DialogResult.OK)
			{
				// Passes false, so the user is asked before a header is added to the chosen file.
				OpenContainer (ofd.FileName, false);
			}
		}

		private void deleteFiles_Click(object sender, System.EventArgs e)
		{
			if (openRomName == null)
				return;

			int[] selectedList = new int[fileList.SelectedIndices.Count];
			fileList.SelectedIndices.CopyTo(selectedList, 0);

			// Sorting lets a single cursor, deleteCount, match selected indices while walking the
			// items in order.
			Array.Sort(selectedList);

			// Load the ROM to be parsed
			FileStream romFs = new FileStream(openRomName, FileMode.Open);
			int romLength = (int)romFs.Length;
			// Everything before the marker is kept unchanged in the rebuilt file.
			byte[] leadingBytes = new byte[headerPos];
			romFs.Read(leadingBytes, 0, headerPos);

			// One more slot than the table stays zero, so the last entry's size runs to the end of the file.
			uint[] headerList = new uint[numHeaderElements+1];
			// Get the file offset list
			BinaryReader br = new BinaryReader(romFs);
			br.BaseStream.Seek(headerPos+8, SeekOrigin.Begin);
			for (int i=0; i<numHeaderElements; i++)
				headerList[i] = br.ReadUInt32();

			// Create a temp file buffer
			string tempRomName = Path.GetTempFileName();
			FileStream tempStream = new FileStream(tempRomName, FileMode.Truncate);
			tempStream.Write(leadingBytes, 0, headerPos);
			tempStream.Close();

			// The old marker sat on a 256-byte boundary, so no padding is added and the new table
			// lands at the same offset.
			headerPos = this.FixupRom(tempRomName);

			BinaryWriter bw = new BinaryWriter(new FileStream(tempRomName, FileMode.Open));

			int deleteCount = 0;
			int headerWritePos = 0;
			// Records are contiguous in table order, so a record's size is the next offset minus
			// its own. For example, offsets 5000 and 5300 give a size of 300.
			for (int i=0; i<fileList.Items.Count; i++)
			{
				romFs.Seek(headerList[i], SeekOrigin.Begin);
				
				// Skip entries that are in the delete list, copy the rest
				if (deleteCount < selectedList.Length && selectedList[deleteCount] == i)
				{
					deleteCount++;
				}
				else
				{
					// Calculate Size
					int fileLength = (int)(headerList[i+1] - headerList[i]);

					// The zero slot after the last entry means that entry runs to the end of the
					// old file.
					if (headerList[i+1] == 0)
					{
						fileLength = (int)(romLength - headerList[i]);
					}

					// Copy the data into the new file
					uint offsetPos = (uint)bw.BaseStream.Length;
					byte[] data = new byte[fileLength];
					romFs.Read(data, 0, fileLength);
					bw.BaseStream.Seek(0, SeekOrigin.End);
					bw.BaseStream.Write(data, 0, fileLength);

					// Update the table
					bw.BaseStream.Seek(headerPos + 8 + 4*headerWritePos, SeekOrigin.Begin);
					bw.Write(offsetPos);
					headerWritePos++;
				}
			}

			bw.Close();
			romFs.Close();

			// Replace the old rom file
			File.Delete(openRomName);
			File.Move(tempRomName, openRomName);

			this.DisplayFiles();
		}

		private void clearFiles_Click(object sender, System.EventArgs e)
		{
			if (openRomName == null)
				return;

			FileStream romFs = new FileStream(openRomName, FileMode.Open);
			byte[] leadingBytes = new byte[headerPos];
			romFs.Read(leadingBytes, 0, headerPos);
			romFs.Close();

			// Truncating drops the old table and all records, and FixupRom then writes an empty
			// table at the same 256-byte boundary.
			romFs = new FileStream(openRomName, FileMode.Truncate);
			romFs.Write(leadingBytes, 0, headerPos);
			romFs.Close();

			headerPos = this.FixupRom(openRomName);
			this.DisplayFiles();
		}

		/// <summary>
		/// Its button is disabled in InitializeComponent, and this handler does nothing.
		/// </summary>
		private void loadPlaylist_Click(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Its button is disabled in InitializeComponent, and this handler does nothing.
		/// </summary>
		private void savePlaylist_Click(object sender, System.EventArgs e)
		{
		
		}

		private void addDirectory_Click(object sender, System.EventArgs e)
		{
			if (openRomName == null)
				return;

			FolderBrowserDialog fbd = new FolderBrowserDialog();
			fbd.ShowNewFolderButton = false;

			if (fbd.ShowDialog(this) == DialogResult.OK)
			{
				// Only *.spc files directly in the chosen folder are added, in the order
				// Directory.GetFiles returns them.
				string [] spcList = Directory.GetFiles(fbd.SelectedPath, "*.spc");
		
				foreach (string name in spcList)
					AddFileToEnd(name);
			}

			DisplayFiles();
		}
	}
}
