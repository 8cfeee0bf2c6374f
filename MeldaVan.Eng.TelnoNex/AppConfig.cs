using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;

namespace MeldaVan.Eng.TelnoNex
{
	/// <summary>
	/// The wizard's settings: its data folder, its log and the list of flash files, which is
	/// saved in the data folder on every change and read back by Load.
	/// </summary>
	public static class AppConfig
	{
		#region Private Members
		const string FILELIST_NAME = "FlashFiles.txt";
		const string DEPENDENCIES_NAME = "Dependencies.txt";
		static Log _Log = null;
		static ObservableCollection<FlashFileInfo> _FlashFileCollection = new ObservableCollection<FlashFileInfo>();
		#endregion

		#region Properties
		/// <summary>
		/// Data folder, ending with a path separator.
		/// </summary>
		public static string DataPath { get; private set; }

		public static string LogFileName
		{
			get { return (_Log == null) ? null : _Log.LogFileName; }
		}

		public static ObservableCollection<FlashFileInfo> FlashFileCollection
		{
			get { return _FlashFileCollection; }
		}
		#endregion

		#region Methods
		/// <summary>
		/// Sets the data folder under the user's local application data, opens the log there and
		/// reads the saved file list back.
		/// </summary>
		public static void Init(string name)
		{
			DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name) + Path.DirectorySeparatorChar;
			_Log = new Log(DataPath, name + ".log");
			Load();
		}

		/// <summary>
		/// Nothing is logged before Init.
		/// </summary>
		public static void LogEntry(string msg)
		{
			if (_Log != null)
				_Log.Entry(msg);
		}

		public static void LogEntry(Exception ex)
		{
			if (_Log != null)
				_Log.Entry(ex);
		}

		/// <summary>
		/// Adds a flash file to the list and saves the list. Returns the item's index, which for a
		/// file already listed is the index it has; or -1 when the file is missing or is not a
		/// flash file.
		/// </summary>
		public static int AddFile(string path)
		{
			int count = _FlashFileCollection.Count;
			int index = Add(path);
			if (_FlashFileCollection.Count > count)
				Save();
			return index;
		}

		public static void AddFiles(string[] paths)
		{
			foreach (string path in paths)
				AddFile(path);
		}

		/// <summary>
		/// Takes the file out of the list; the file itself stays on disk.
		/// </summary>
		public static void RemoveFile(string path)
		{
			int index = IndexOf(Path.GetFullPath(path));
			if (index >= 0)
				_FlashFileCollection.RemoveAt(index);
			Save();
		}

		public static void RemoveAllFiles()
		{
			_FlashFileCollection.Clear();
			Save();
		}

		public static void SaveFileList(ObservableCollection<FlashFileInfo> collection)
		{
			File.WriteAllLines(DataPath + FILELIST_NAME, collection.Select(file => file.FullName));
		}

		public static void Save()
		{
			SaveFileList(_FlashFileCollection);
		}

		/// <summary>
		/// Adds the saved files to the list. Files already listed stay, and files that are gone
		/// are left out.
		/// </summary>
		public static void Load()
		{
			if (File.Exists(DataPath + FILELIST_NAME))
			{
				foreach (string path in File.ReadAllLines(DataPath + FILELIST_NAME))
					Add(path);
			}
		}

		/// <summary>
		/// Writes the loaded assemblies, with their versions and paths, to the dependencies file.
		/// </summary>
		public static void CreateDependenciesFile()
		{
			using (StreamWriter writer = File.CreateText(DataPath + DEPENDENCIES_NAME))
			{
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					writer.WriteLine("{0}, Version={1}, {2}", assembly.GetName().Name, assembly.GetName().Version,
						assembly.IsDynamic ? string.Empty : assembly.Location);
				}
			}
		}

		public static void LoadDependencies(TextBox textBox)
		{
			textBox.Text = File.ReadAllText(DataPath + DEPENDENCIES_NAME);
		}
		#endregion

		#region Private Methods
		static int Add(string path)
		{
			try
			{
				if (!File.Exists(path) || (FlashEncoder.LoadFlashFileHeader(path) == null))
					return -1;

				string fullName = Path.GetFullPath(path);
				int index = IndexOf(fullName);
				if (index >= 0)
					return index;

				_FlashFileCollection.Add(new FlashFileInfo(fullName));
				return _FlashFileCollection.Count - 1;
			}
			catch (Exception ex)
			{
				LogEntry(ex);
				return -1;
			}
		}

		static int IndexOf(string fullName)
		{
			for (int i = 0; i < _FlashFileCollection.Count; i++)
			{
				if (string.Equals(_FlashFileCollection[i].FullName, fullName, StringComparison.OrdinalIgnoreCase))
					return i;
			}
			return -1;
		}
		#endregion
	}
}
