/*
 * Appends timestamped lines to a text file under a data directory. The constructor creates the
 * directory and, if the file is over 64 MB, moves it to the same path with an underscore appended,
 * replacing any earlier copy. Each string Entry call opens, writes, flushes and closes the file
 * under a lock on the instance. Failures in the constructor and in the string Entry are swallowed.
 */
using System;
using System.Globalization;
using System.IO;

namespace MeldaVan.Eng.TelnoNex
{
	public class Log
	{
		#region Properties
		public string LogFileName
		{
			get { return Path.Combine(_DataPath, _LogFileName); }
		}
		#endregion

		#region Private Members
		string _LogFileName = String.Empty;
		string _DataPath = String.Empty;
		const long MAX_LOGFILE_LENGTH = 64L * 1024L * 1024L;    // 64 MB
		#endregion

		#region Constructor
		public Log(string dataPath, string fileName)
		{
			try
			{
				_LogFileName = fileName;
				_DataPath = dataPath;

				if (!Directory.Exists(_DataPath))
					Directory.CreateDirectory(_DataPath);

				string fileSpec = LogFileName;
				if (File.Exists(fileSpec))
				{
					try
					{
						FileInfo fileInfo = new FileInfo(fileSpec);
						if (fileInfo.Length > MAX_LOGFILE_LENGTH)
						{
							string oldFile = LogFileName + "_";
							if (File.Exists(oldFile))
								File.Delete(oldFile);
							File.Move(fileSpec, oldFile);
						}
					}
					catch { }
				}
			}
			catch { }
		}
		#endregion

		#region Methods
		public void Entry(Exception ex)
		{
			Entry(ex.Message);
			Entry(ex.StackTrace);
		}

		public void Entry(string msg)
		{
			try
			{
				lock (this)
				{
					StreamWriter sw = null;
					if (!File.Exists(LogFileName))
						sw = File.CreateText(LogFileName);
					else
						sw = File.AppendText(LogFileName);
					try
					{
						// The timestamp ends with a comma and a space, so each line reads as
						// comma-separated date, time and message.
						string timestamp = DateTime.Now.ToString("yyyy/MM/dd, HH:mm:ss, ", CultureInfo.InvariantCulture);
						sw.WriteLine(timestamp + msg);
						sw.Flush();
					}
					finally
					{
						sw.Close();
					}
				}
			}
			catch { }
		}
		#endregion
	}
}
