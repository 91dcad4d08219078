// Stand-in for the host editor: the open game project, its settings and its file monitoring.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Stingray.Json;
using Stingray.Options;

namespace Stingray.Foundation.Project
{
	/// <summary>
	/// A game project: a folder holding settings.ini. Its project settings persist in project_settings.json there.
	/// </summary>
	public class Project
	{
		public Project(string directory)
		{
			SourceDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
			ProjectFileDirectory = SourceDirectory;
			Name = Path.GetFileName(SourceDirectory);
			_settings_path = Path.Combine(SourceDirectory, "project_settings.json");
			_settings = File.Exists(_settings_path) ? SJSON.Load(_settings_path) : new Dictionary<string, object>();
		}

		public string Name { get; }

		public string SourceDirectory { get; }

		public string ProjectFileDirectory { get; }

		public void AppendProjectSettingsIni(string text)
		{
			File.AppendAllText(Path.Combine(SourceDirectory, "settings.ini"), text);
		}

		public ConfigValue GetProjectSettings(params string[] keys)
		{
			return keys.Aggregate(new ConfigValue(_settings), (value, key) => value[key]);
		}

		public void SetProjectSettings(object value, params string[] keys)
		{
			var members = _settings;
			foreach (string key in keys.Take(keys.Length - 1))
			{
				if (!(members.TryGetValue(key, out object child) && child is Dictionary<string, object> child_members))
					members[key] = child_members = new Dictionary<string, object>();
				members = child_members;
			}
			members[keys.Last()] = value;
			File.WriteAllText(_settings_path, System.Text.Json.JsonSerializer.Serialize(_settings,
				new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
		}

		/// <summary>
		/// Stores the path relative to the project folder.
		/// </summary>
		public void SetSettingFileSystemPath(string path, params string[] keys)
		{
			SetProjectSettings(Path.GetRelativePath(SourceDirectory, path), keys);
		}

		/// <summary>
		/// The stored path as an absolute path, resolved from the base folder in the project; null when there is none.
		/// </summary>
		public string GetSettingFileSystemPath(string base_folder, params string[] keys)
		{
			string path = GetProjectSettings(keys).AsString();
			return path == null ? null : Path.GetFullPath(Path.Combine(SourceDirectory, base_folder, path));
		}

		private readonly string _settings_path;
		private readonly Dictionary<string, object> _settings;
	}

	/// <summary>
	/// The files of the project, as they are on disk when asked.
	/// </summary>
	public class ProjectEntries
	{
		public ProjectEntries(string directory)
		{
			_directory = directory;
		}

		/// <summary>
		/// The absolute paths of the project's files of that type (extension).
		/// </summary>
		public IEnumerable<string> GetFilePaths(string type)
		{
			return Directory.EnumerateFiles(_directory, "*", SearchOption.AllDirectories)
				.Where(path => Path.GetExtension(path) == "." + type)
				.OrderBy(path => path, StringComparer.Ordinal);
		}

		private readonly string _directory;
	}

	public class FileEntry
	{
		public FileEntry(string path)
		{
			Path = path;
		}

		public string Path { get; }
	}

	public class DirectoryChangedEvent
	{
		public DirectoryChangedEvent(FileEntry file_entry)
		{
			FileEntry = file_entry;
		}

		public FileEntry FileEntry { get; }
	}

	public class ProjectService
	{
		/// <summary>
		/// Opens the project in that folder, or none for null, and watches its files.
		/// </summary>
		public ProjectService(string project_directory)
		{
			CurrentProject = project_directory == null ? Option.None<Project>() : Option.Some(new Project(project_directory));
			CurrentProject.Do(project =>
			{
				AllEntries = new ProjectEntries(project.SourceDirectory);
				_watcher = new FileSystemWatcher(project.SourceDirectory) { IncludeSubdirectories = true };
				_watcher.Deleted += (sender, change) => ReportRemoval(change.FullPath);
				_watcher.Renamed += (sender, change) => ReportRemoval(change.OldFullPath);
				_watcher.EnableRaisingEvents = true;
			});
		}

		public Option<Project> CurrentProject { get; }

		public ProjectEntries AllEntries { get; private set; }

		/// <summary>
		/// Raised for the project's files that the file monitoring sees removed.
		/// </summary>
		public event Action<IEnumerable<DirectoryChangedEvent>> EntriesRemoved;

		public bool IsProjectEntry(string path)
		{
			return CurrentProject.IsSome &&
				Path.GetFullPath(path).StartsWith(CurrentProject.Value.SourceDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal);
		}

		/// <summary>
		/// Makes a change on disk and returns once the file monitoring has reported the removal it causes.
		/// </summary>
		public void ChangeOnDisk(Action change)
		{
			// A restart makes the watcher watch each folder there is now, also those made since it started.
			_watcher.EnableRaisingEvents = false;
			_watcher.EnableRaisingEvents = true;
			lock (_removals_lock)
			{
				int reported = _removals_reported;
				change();
				while (_removals_reported == reported && Monitor.Wait(_removals_lock, 5000))
				{
				}
			}
		}

		private void ReportRemoval(string path)
		{
			EntriesRemoved?.Invoke(new[] { new DirectoryChangedEvent(new FileEntry(path)) });
			lock (_removals_lock)
			{
				_removals_reported++;
				Monitor.PulseAll(_removals_lock);
			}
		}

		private FileSystemWatcher _watcher;
		private readonly object _removals_lock = new object();
		private int _removals_reported;
	}
}
