/*
 * Checks that AppConfig keeps a list of flash files in a data folder chosen by Init, saves it to
 * FlashFiles.txt and reads it back, and writes log entries to LogFileName. The first test adds,
 * reloads and removes a file; the second writes a saved list before Init and checks it is read
 * before the next add. AppConfig is shared static state, so each test uses a new GUID-based name
 * and deletes its folder afterwards.
 */
using System;
using System.IO;
using System.Linq;
using MeldaVan.Eng.TelnoNex;
using Xunit;

namespace TelnoNex.Tests
{
	public class AppConfigTests
	{
		[Fact]
		public void FileListIsKeptAcrossRestartsAndLogIsWritten()
		{
			string name = "FlashWizardTests-" + Guid.NewGuid().ToString("N");
			AppConfig.Init(name);
			try
			{
				string flashFile = TestFiles.FlashFile();
				// Adding the same file twice returns 0 both times but keeps one entry. TempPath
				// only builds a name and creates no file, so the .FSHW path points at nothing, and
				// a plain S-record file is not a flash file; both return a negative value.
				Assert.Equal(0, AppConfig.AddFile(flashFile));
				Assert.Equal(0, AppConfig.AddFile(flashFile));
				Assert.True(AppConfig.AddFile(TestFiles.TempPath(".FSHW")) < 0);
				Assert.True(AppConfig.AddFile(TestFiles.SRecordFile(TestFiles.S3(0, 1))) < 0);
				Assert.Single(AppConfig.FlashFileCollection);

				// A restart starts with an empty list and reads the saved one back.
				AppConfig.FlashFileCollection.Clear();
				AppConfig.Load();
				// The entry read back holds the full path, not the path as it was given.
				Assert.Equal(Path.GetFullPath(flashFile), Assert.Single(AppConfig.FlashFileCollection).FullName);

				AppConfig.RemoveFile(flashFile);
				AppConfig.Load();
				Assert.Empty(AppConfig.FlashFileCollection);

				AppConfig.LogEntry("log marker " + name);
				Assert.Contains("log marker " + name, File.ReadAllText(AppConfig.LogFileName));
			}
			finally
			{
				Directory.Delete(AppConfig.DataPath, true);
			}
		}

		[Fact]
		public void InitReadsTheSavedListBeforeFilesAreAdded()
		{
			string name = "FlashWizardTests-" + Guid.NewGuid().ToString("N");
			// This is the folder the test expects Init to use under LocalApplicationData, so the
			// saved list exists before Init runs.
			string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name);
			string saved = Path.GetFullPath(TestFiles.FlashFile());
			string added = Path.GetFullPath(TestFiles.FlashFile());
			Directory.CreateDirectory(dataPath);
			File.WriteAllLines(Path.Combine(dataPath, "FlashFiles.txt"), new[] { saved });
			// Entries left in the static collection by another test would otherwise show up here.
			AppConfig.FlashFileCollection.Clear();
			try
			{
				AppConfig.Init(name);
				AppConfig.AddFile(added);

				// The saved file comes first, which shows Init read the list before the add, and
				// the rewritten file keeps the same order.
				Assert.Equal(new[] { saved, added }, AppConfig.FlashFileCollection.Select(file => file.FullName));
				Assert.Equal(new[] { saved, added }, File.ReadAllLines(Path.Combine(dataPath, "FlashFiles.txt")));
			}
			finally
			{
				AppConfig.FlashFileCollection.Clear();
				Directory.Delete(dataPath, true);
			}
		}
	}
}
