/*
 * Checks that a Log whose file is already over 64 MiB moves it aside to the same name plus "_" and
 * starts a new file before writing the next entry.
 */
using System;
using System.IO;
using MeldaVan.Eng.TelnoNex;
using Xunit;

namespace TelnoNex.Tests
{
	public class LogTests
	{
		[Fact]
		public void LogPastItsLimitIsRotated()
		{
			string folder = TestFiles.TempPath(string.Empty);
			Directory.CreateDirectory(folder);
			string logFile = Path.Combine(folder, "wizard.log");
			// SetLength sets the size to one byte over 64 MiB (67108865 bytes) without writing any
			// content.
			using (FileStream stream = File.Create(logFile))
				stream.SetLength(64L * 1024 * 1024 + 1);

			Log log = new Log(folder, "wizard.log");
			log.Entry("after rotation");

			Assert.Equal(64L * 1024 * 1024 + 1, new FileInfo(logFile + "_").Length);
			Assert.EndsWith("after rotation" + Environment.NewLine, File.ReadAllText(logFile));
			Directory.Delete(folder, true);
		}
	}
}
