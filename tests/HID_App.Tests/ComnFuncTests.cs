using System.IO;
using Common;
using Xunit;

namespace HID_App.Tests
{
	public class ComnFuncTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own fresh temp
		/// directory.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory().FullName;

		[Fact]
		public void LoadXmlReadsTheBootConfigBesideTheBin()
		{
			string xml = Path.Combine(dir, "demo.xml");
			File.WriteAllText(xml, "<BootConfig><ConfigName>demo</ConfigName><CodeAddress>[00008000]</CodeAddress><IOInfo>[P0.3, 1]</IOInfo><MemoryInfo>[0x20000000, 0x5A5AA5A5]</MemoryInfo></BootConfig>");
			object config = null;
			Assert.True(ComnFunc.LoadXML(ref config, typeof(BootConfig), xml));
			BootConfig boot = (BootConfig)config;
			Assert.Equal("[00008000]", boot.CodeAddress);
			Assert.Equal("[P0.3, 1]", boot.IOInfo);
			Assert.Equal("[0x20000000, 0x5A5AA5A5]", boot.MemoryInfo);
		}

		[Fact]
		public void LoadXmlGivesFalseForAMissingOrMalformedFile()
		{
			object config = null;
			string xml = Path.Combine(dir, "bad.xml");
			Assert.False(ComnFunc.LoadXML(ref config, typeof(BootConfig), xml));
			// The file now exists but holds truncated XML, so this checks a parse failure
			// separately from the missing-file case.
			File.WriteAllText(xml, "<BootConfig><CodeAddress>");
			Assert.False(ComnFunc.LoadXML(ref config, typeof(BootConfig), xml));
		}

		[Fact]
		public void SaveBinFileReplacesTheFileWithExactlyTheBytes()
		{
			string bin = Path.Combine(dir, "demo_WithBootFS.bin");
			ComnFunc.SaveBinFile(new byte[] { 1, 2, 3, 4, 5, 6 }, bin);
			// A 3-byte write after a 6-byte one must leave exactly 3 bytes, so the file is
			// truncated rather than overwritten in place.
			ComnFunc.SaveBinFile(new byte[] { 0xFF, 0x00, 0x5A }, bin);
			Assert.Equal(new byte[] { 0xFF, 0x00, 0x5A }, File.ReadAllBytes(bin));
		}
	}
}
