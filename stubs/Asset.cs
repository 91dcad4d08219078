// Stand-in for the host editor: its asset service and the Wwise bank asset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stingray.Foundation.Application;
using Stingray.Json;
using Stingray.Options;

namespace Stingray.Foundation.Asset
{
	public class FileDescriptor
	{
		public FileDescriptor(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public interface IAsset
	{
		FileDescriptor FileDescriptor { get; }
	}

	/// <summary>
	/// Raised around the rename of an asset.
	/// </summary>
	public class RenameEvent : EventArgs
	{
	}

	/// <summary>
	/// Opens, selects and renames the project's assets through the behaviours registered for their types.
	/// </summary>
	public class AssetService
	{
		public AssetService(Project.ProjectService project_service)
		{
			_project_service = project_service;
		}

		public event EventHandler<RenameEvent> ReleaseAssets;

		public event EventHandler<RenameEvent> ReacquireAssets;

		public void RegisterInvoker(string type, Action<Project.Project, string> invoker)
		{
			_invokers[type] = invoker;
		}

		public void RegisterSelector(string type, Func<Project.Project, string, Option<IAsset>> selector)
		{
			_selectors[type] = selector;
		}

		/// <summary>
		/// The asset that the selector of its type made for the file (a resource path with extension), loaded on
		/// the first call; None where there is no such file or selector.
		/// </summary>
		public Option<IAsset> GetManagedAsset(string resource_path)
		{
			lock (_managed_assets)
			{
				if (_managed_assets.TryGetValue(resource_path, out var asset))
					return Option.Some(asset);
				var project = _project_service.CurrentProject.Value;
				string path = Path.Combine(project.SourceDirectory, resource_path);
				if (!File.Exists(path) || !_selectors.TryGetValue(TypeOf(path), out var selector))
					return Option.None<IAsset>();
				var loaded = selector(project, path);
				loaded.Do(loaded_asset => _managed_assets[resource_path] = loaded_asset);
				return loaded;
			}
		}

		/// <summary>
		/// A double-click on a file of the project: runs the invoker registered for its type.
		/// </summary>
		public void OpenAsset(string resource_path)
		{
			var project = _project_service.CurrentProject.Value;
			string path = Path.Combine(project.SourceDirectory, resource_path);
			if (_invokers.TryGetValue(TypeOf(path), out var invoker))
				invoker(project, path);
			else
				Console.WriteLine($"[WARNING] Nothing opens {resource_path}.");
		}

		/// <summary>
		/// Renames a file of the project, with the assets released around the move.
		/// </summary>
		public void RenameAsset(string resource_path, string new_resource_path)
		{
			string folder = _project_service.CurrentProject.Value.SourceDirectory;
			ReleaseAssets?.Invoke(this, new RenameEvent());
			_project_service.ChangeOnDisk(() => File.Move(Path.Combine(folder, resource_path), Path.Combine(folder, new_resource_path)));
			ReacquireAssets?.Invoke(this, new RenameEvent());
		}

		private static string TypeOf(string path)
		{
			return Path.GetExtension(path).TrimStart('.');
		}

		private readonly Project.ProjectService _project_service;
		private readonly Dictionary<string, Action<Project.Project, string>> _invokers = new Dictionary<string, Action<Project.Project, string>>();
		private readonly Dictionary<string, Func<Project.Project, string, Option<IAsset>>> _selectors = new Dictionary<string, Func<Project.Project, string, Option<IAsset>>>();
		private readonly Dictionary<string, IAsset> _managed_assets = new Dictionary<string, IAsset>();
	}
}

namespace Stingray.Foundation.Wwise
{
	public class WwiseEvent
	{
		public string Name { get; set; }

		public bool IsPlaying { get; set; }
	}

	/// <summary>
	/// A SoundBank, read from its .wwise_bank_metadata file.
	/// </summary>
	public class WwiseBank : Asset.IAsset, ISavable
	{
		/// <summary>
		/// The bank of that file: named by its resource name, with an event for each key of its events.
		/// </summary>
		public static WwiseBank Load(Project.Project project, string path)
		{
			Dictionary<string, object> metadata = SJSON.Load(path);
			var events = metadata.TryGetValue("events", out object value) && value is Dictionary<string, object> members
				? members.Keys
				: Enumerable.Empty<string>();
			return new WwiseBank
			{
				Name = PathUtils.RemoveExtension(Path.GetRelativePath(project.SourceDirectory, path)).Replace('\\', '/'),
				FileDescriptor = new Asset.FileDescriptor(Path.GetFileName(path)),
				Events = events.Select(name => new WwiseEvent { Name = name }).ToList()
			};
		}

		/// <summary>
		/// The resource name: the path in the project, without extension.
		/// </summary>
		public string Name { get; private set; }

		public Asset.FileDescriptor FileDescriptor { get; private set; }

		public List<WwiseEvent> Events { get; set; }

		public bool NeedsSaving { get; set; }
	}
}
