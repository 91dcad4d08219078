// Stand-in for the host editor: its application services, path and tool helpers, and view-model base types.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Stingray.Foundation
{
	public static class EnumerableExtensions
	{
		/// <summary>
		/// True for null or for a sequence (a string too) with no items.
		/// </summary>
		public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
		{
			return items == null || !items.Any();
		}
	}
}

namespace Stingray.Foundation.Application
{
	/// <summary>
	/// Marks a module that the host editor loads.
	/// </summary>
	public interface IModule
	{
	}

	/// <summary>
	/// An edited object that can differ from what is saved.
	/// </summary>
	public interface ISavable
	{
		bool NeedsSaving { get; set; }
	}

	public enum LogMessageType
	{
		Warning,
		Error
	}

	/// <summary>
	/// The host editor's console: prints each message and keeps it.
	/// </summary>
	public class LogService
	{
		public List<string> Messages { get; } = new List<string>();

		public void AddMessage(LogMessageType type, string format, params object[] args)
		{
			string message = args.Length == 0 ? format : string.Format(format, args);
			lock (Messages)
				Messages.Add(message);
			Console.WriteLine($"[{type.ToString().ToUpperInvariant()}] {message}");
		}
	}

	public class DataLocatorService
	{
		public DataLocatorService(string editor_plugins_directory)
		{
			_editor_plugins_directory = editor_plugins_directory;
		}

		public string GetEditorPluginPath(string plugin_name)
		{
			return Path.Combine(_editor_plugins_directory, plugin_name);
		}

		private readonly string _editor_plugins_directory;
	}

	/// <summary>
	/// The context in which a picker asks for names.
	/// </summary>
	public class ElementContext
	{
	}

	public class ElementService
	{
		public Dictionary<string, (string DisplayName, Func<ElementContext, IEnumerable<string>> Provider)> Providers { get; } =
			new Dictionary<string, (string, Func<ElementContext, IEnumerable<string>>)>();

		public void RegisterElementNameProvider(string type, string display_name, Func<ElementContext, IEnumerable<string>> provider)
		{
			Providers[type] = (display_name, provider);
		}

		/// <summary>
		/// What a picker of that element type lists when it opens.
		/// </summary>
		public List<string> GetElementNames(string type)
		{
			return Providers[type].Provider(new ElementContext()).ToList();
		}
	}

	public static class PathUtils
	{
		public static string GetWithSystemSlashes(string path)
		{
			return path?.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// The path relative to the folder, or the path unchanged where there is none.
		/// </summary>
		public static string MakeRelative(string folder, string path)
		{
			return Path.GetRelativePath(folder, path);
		}

		public static string RemoveExtension(string path)
		{
			return Path.ChangeExtension(path, null);
		}

		public static string CombineWithForwardSlashes(params string[] parts)
		{
			return Path.Combine(parts).Replace('\\', '/');
		}

		public static string Quote(this string text)
		{
			return "\"" + text + "\"";
		}
	}

	public static class DirectoryUtils
	{
		/// <summary>
		/// Copies a folder tree into the destination folder.
		/// </summary>
		public static void XCopy(string source, string destination)
		{
			Directory.CreateDirectory(destination);
			foreach (string file in Directory.GetFiles(source))
				File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
			foreach (string folder in Directory.GetDirectories(source))
				XCopy(folder, Path.Combine(destination, Path.GetFileName(folder)));
		}
	}

	public static class ToolChainConfiguration
	{
		/// <summary>
		/// The host editor's tools folder; its parent holds tools_external.
		/// </summary>
		public static string ToolsDirectory { get; set; }
	}

	public static class ToolLauncher
	{
		/// <summary>
		/// The tools started, by their path.
		/// </summary>
		public static Dictionary<string, Process> RunningTools { get; } = new Dictionary<string, Process>();

		/// <summary>
		/// Returns the tool's process if it still runs, else starts it; null when there is no such tool.
		/// </summary>
		public static Process TryFocusOrStartTool(string folder, string name, string arguments, Func<Process, bool> close_handler, bool focus)
		{
			string path = Path.Combine(folder.Replace('\\', Path.DirectorySeparatorChar), name);
			lock (RunningTools)
			{
				if (RunningTools.TryGetValue(path, out var running) && !running.HasExited)
				{
					if (focus)
						Console.WriteLine($"[INFO] {name} is already running: focusing it.");
					return running;
				}
				if (!File.Exists(path))
				{
					Console.WriteLine($"[ERROR] {name} not found at {path}.");
					return null;
				}
				var process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false });
				RunningTools[path] = process;
				return process;
			}
		}

		public static void ProcessStop(this Process process)
		{
			if (process.HasExited)
				return;
			process.Kill(true);
			process.WaitForExit();
		}
	}
}

namespace Stingray.ViewModel
{
	/// <summary>
	/// Base of the objects that the host editor shows to its UI.
	/// </summary>
	public class ObservableObject
	{
	}

	public interface IDispatcher
	{
		void Invoke(Action action, bool background);
	}

	/// <summary>
	/// The host editor's dispatcher: runs each action at once, one at a time.
	/// </summary>
	public class Dispatcher : IDispatcher
	{
		public void Invoke(Action action, bool background)
		{
			lock (_lock)
				action();
		}

		private readonly object _lock = new object();
	}
}

namespace Stingray.ViewModel.Attributes
{
	/// <summary>
	/// The name under which the UI reaches a marshalled instance.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class RemoteIdentifierAttribute : Attribute
	{
		public RemoteIdentifierAttribute(string identifier)
		{
			Identifier = identifier;
		}

		public string Identifier { get; }
	}

	/// <summary>
	/// Marks a method that runs off the main thread.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class NotOnMainThreadAttribute : Attribute
	{
	}
}
