/*
 * Tests the SPC ROM builder window and its command line against ROM images built here. Each
 * expected ROM is laid out in BuildRom: the original bytes, an eight-byte marker, a 4096-byte
 * table of track offsets, then each track as a 64-byte name field and its data. Each test runs in
 * a fresh temporary folder that is the current directory. The default ROM is written there before
 * the window is shown, and the file on disk is then compared byte for byte with a ROM from
 * BuildRom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GbaSPCBuilder
{
	/// <summary>
	/// One test a job, each in its own temporary folder set as the current directory.
	/// </summary>
	public class SPCRomBuilderTests : IDisposable
	{
		/// <summary>
		/// The eight bytes that the expected layout places right before the offset table.
		/// </summary>
		static readonly byte[] marker = { 0x7b,0x9a,0x8f,0x24,0xc9,0xf3,0x09,0xff };

		/// <summary>
		/// Field initializers run before the constructor body, so this holds the directory from
		/// before the constructor switches it.
		/// </summary>
		string oldDirectory = Environment.CurrentDirectory;
		string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// Every window opened by Open, kept so Dispose can release it.
		/// </summary>
		List<Form> forms = new List<Form>();

		public SPCRomBuilderTests()
		{
			Directory.CreateDirectory(folder);
			Environment.CurrentDirectory = folder;
		}

		public void Dispose()
		{
			foreach (Form form in forms)
				form.Dispose();
			// Restored before the delete so the temporary folder is no longer the process's
			// current directory.
			Environment.CurrentDirectory = oldDirectory;
			Directory.Delete(folder, true);
		}

		// Writes rom (unless null) under the default name, then shows the window so its Load runs.
		SPCRomBuilder Open(byte[] rom)
		{
			// Created before the ROM is written, because the default file name is read from the
			// form itself.
			SPCRomBuilder form = new SPCRomBuilder();
			forms.Add(form);
			if (rom != null)
				File.WriteAllBytes(RomPath(form), rom);
			// The ROM must already be on disk here, since the window reads it when it loads.
			form.Show();
			return form;
		}

		string RomPath(SPCRomBuilder form)
		{
			return Path.Combine(folder, form.DefaultRomName);
		}

		static byte[] Bytes(int length, int seed)
		{
			// Deterministic filler where each byte is i*seed+1, wrapped to a byte: seed 7 gives 1,
			// 8, 15 and so on.
			byte[] data = new byte[length];
			for (int i=0; i<length; i++)
				data[i] = (byte)(i * seed + 1);
			return data;
		}

		static byte[] NameField(string name)
		{
			// Zero-filled, each character is stored as its low byte, and a name longer than 64
			// characters would overflow the array.
			byte[] field = new byte[64];
			for (int i=0; i<name.Length; i++)
				field[i] = (byte)name[i];
			return field;
		}

		// The expected ROM: the bytes before the marker, the marker, the table, then each track.
		static byte[] BuildRom(byte[] before, params KeyValuePair<string, byte[]>[] tracks)
		{
			MemoryStream ms = new MemoryStream();
			ms.Write(before, 0, before.Length);
			ms.Write(marker, 0, 8);
			// An all-zero table means no tracks.
			ms.Write(new byte[4096], 0, 4096);
			for (int i=0; i<tracks.Length; i++)
			{
				// The track starts at the current end of the stream. With 256 bytes before it,
				// track 0 sits at 256+8+4096 = 4360, its name field fills 64 bytes, and its data
				// starts at 4424.
				int offset = (int)ms.Length;
				// The slot for track i is 4*i bytes into the table, and its offset is written in
				// the machine's byte order.
				ms.Position = before.Length + 8 + i*4;
				ms.Write(BitConverter.GetBytes(offset), 0, 4);
				ms.Position = offset;
				ms.Write(NameField(tracks[i].Key), 0, 64);
				ms.Write(tracks[i].Value, 0, tracks[i].Value.Length);
			}
			return ms.ToArray();
		}

		static KeyValuePair<string, byte[]> Track(string name, byte[] data)
		{
			return new KeyValuePair<string, byte[]>(name, data);
		}

		static string[] Rows(Form form)
		{
			ListView list = (ListView)form.Controls["fileList"];
			// One string per list row: the first column, a bar, then the second column.
			return list.Items.Cast<ListViewItem>().Select(li => li.SubItems[0].Text + "|" + li.SubItems[1].Text).ToArray();
		}

		static string Run(params string[] args)
		{
			TextWriter oldOut = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				// Main is not public, so it is reached through reflection, and console output is
				// captured until the finally block restores it.
				typeof(SPCRomBuilder).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(oldOut);
			}
			return output.ToString();
		}

		[Fact]
		public void StartAddsMarkerAndTableToDefaultRom()
		{
			byte[] rom = Bytes(1000, 7);
			SPCRomBuilder form = Open(rom);

			// The expected ROM has 24 zero bytes added so the marker starts at 1024 rather than
			// right after the 1000 original bytes.
			byte[] padded = rom.Concat(new byte[24]).ToArray();
			Assert.Equal(BuildRom(padded), File.ReadAllBytes(RomPath(form)));
			Assert.Empty(Rows(form));
		}

		[Fact]
		public void StartListsTracksOfRom()
		{
			SPCRomBuilder form = Open(BuildRom(Bytes(256, 3), Track("first", Bytes(10, 5)), Track("second", Bytes(20, 9))));

			Assert.Equal(new[] { "first|-", "second|-" }, Rows(form));
		}

		[Fact]
		public void StartWithoutRomSaysUnableToLocate()
		{
			SPCRomBuilder form = Open(null);
			// With no ROM open, Delete Files and Clear Files change nothing.
			((Button)form.Controls["deleteFiles"]).PerformClick();
			((Button)form.Controls["clearFiles"]).PerformClick();

			Assert.StartsWith("Unable to locate ", form.Controls["spcRomPath"].Text);
			// No file may appear in the folder, not even from the two buttons.
			Assert.Empty(Directory.GetFileSystemEntries(folder));
		}

		[Fact]
		public void CommandLineAddsMatchingFiles()
		{
			byte[] one = Bytes(300, 13);
			byte[] two = Bytes(200, 17);
			File.WriteAllBytes("one.spc", one);
			File.WriteAllBytes("two.spc", two);
			File.WriteAllBytes("other.txt", Bytes(50, 19));

			// With no ROM nothing is added.
			Assert.Contains("Unable to locate", Run("-file", "test.rom", "-add", "*.spc"));
			// The failed run must not create the named ROM file.
			Assert.False(File.Exists("test.rom"));

			byte[] rom = Bytes(256, 11);
			File.WriteAllBytes("test.rom", rom);

			Run("-file", "test.rom", "-add", "*.spc");

			// The order of the matches is the folder's own.
			byte[] result = File.ReadAllBytes("test.rom");
			// Only the two .spc files are added, and the text file is ignored.
			Assert.True(result.SequenceEqual(BuildRom(rom, Track("one", one), Track("two", two)))
				|| result.SequenceEqual(BuildRom(rom, Track("two", two), Track("one", one))));
		}

		[Fact]
		public void CommandLineAddWithoutPatternNeedsFilename()
		{
			byte[] rom = Bytes(256, 11);
			File.WriteAllBytes("test.rom", rom);
			File.WriteAllBytes("one.spc", Bytes(300, 13));

			Assert.Contains("Need filename", Run("-file", "test.rom", "-add"));
			// A missing pattern leaves the ROM untouched.
			Assert.Equal(rom, File.ReadAllBytes("test.rom"));
		}

		[Fact]
		public void AddFileToEndKeepsOtherDotsAndCutsLongNames()
		{
			byte[] before = Bytes(256, 3);
			SPCRomBuilder form = Open(BuildRom(before));
			string longName = new string('x', 60) + "yyyyzzzz";
			byte[] shortData = Bytes(30, 5);
			byte[] longData = Bytes(40, 7);
			File.WriteAllBytes("a.b", shortData);
			File.WriteAllBytes(longName + ".spc", longData);

			form.AddFileToEnd(Path.Combine(folder, "a.b"));
			form.AddFileToEnd(Path.Combine(folder, longName + ".spc"));

			// The name "a.b" is stored whole, but ".spc" is taken off the long name and it is cut
			// to 63 characters, leaving a zero byte in its 64-byte field.
			Assert.Equal(BuildRom(before, Track("a.b", shortData), Track(longName.Substring(0, 63), longData)), File.ReadAllBytes(RomPath(form)));
		}

		[Fact]
		public void DeleteFilesRemovesSelectedTracks()
		{
			byte[] before = Bytes(512, 3);
			byte[] two = Bytes(20, 9);
			SPCRomBuilder form = Open(BuildRom(before, Track("one", Bytes(10, 5)), Track("two", two), Track("three", Bytes(30, 13))));
			ListView list = (ListView)form.Controls["fileList"];
			list.Items[0].Selected = true;
			list.Items[2].Selected = true;

			((Button)form.Controls["deleteFiles"]).PerformClick();

			// After rows 0 and 2 are deleted, the table has a single entry and track two's data
			// directly follows it.
			Assert.Equal(BuildRom(before, Track("two", two)), File.ReadAllBytes(RomPath(form)));
			Assert.Equal(new[] { "two|-" }, Rows(form));
		}

		[Fact]
		public void ClearFilesLeavesEmptyTable()
		{
			byte[] before = Bytes(256, 3);
			SPCRomBuilder form = Open(BuildRom(before, Track("one", Bytes(10, 5)), Track("two", Bytes(20, 9))));

			((Button)form.Controls["clearFiles"]).PerformClick();

			Assert.Equal(BuildRom(before), File.ReadAllBytes(RomPath(form)));
			Assert.Empty(Rows(form));
		}

		[Fact]
		public void MarkerOffBoundaryIsNotFound()
		{
			byte[] rom = Bytes(300, 7);
			Array.Copy(marker, 0, rom, 100, 8);
			SPCRomBuilder form = Open(rom);

			// The marker copied at offset 100 is not taken as a table. A new marker goes after 212
			// zero bytes, which bring the 300-byte ROM up to 512.
			Assert.Equal(BuildRom(rom.Concat(new byte[212]).ToArray()), File.ReadAllBytes(RomPath(form)));
		}
	}
}
