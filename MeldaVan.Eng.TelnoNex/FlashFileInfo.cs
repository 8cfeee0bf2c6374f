using System;
using System.IO;

namespace MeldaVan.Eng.TelnoNex
{
	/// <summary>
	/// A flash file in the wizard's list; the list view binds and sorts on Name, Date and FileSize.
	/// </summary>
	public class FlashFileInfo
	{
		public string FullName { get; private set; }
		public string Name { get; private set; }
		public DateTime Date { get; private set; }
		public long FileSize { get; private set; }

		public FlashFileInfo(string fullName)
		{
			FileInfo fileInfo = new FileInfo(fullName);
			FullName = fileInfo.FullName;
			Name = fileInfo.Name;
			Date = fileInfo.LastWriteTime;
			FileSize = fileInfo.Length;
		}

		public override string ToString()
		{
			return FullName;
		}
	}
}
