// Stand-in for the host editor: its connection to the editor engine, the engine viewport and the content database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Stingray.Foundation.Json;
using Stingray.Json;
using Stingray.Options;

namespace Stingray.Foundation.Engine
{
	public interface IEngine
	{
	}

	/// <summary>
	/// Stand-in for the editor engine: prints the Lua commands it is sent and keeps them in order.
	/// </summary>
	public class StandInEngine : IEngine
	{
		public List<string> Commands { get; } = new List<string>();

		public void Run(string command)
		{
			lock (Commands)
				Commands.Add(command);
			Console.WriteLine("[ENGINE] " + command);
		}
	}

	public delegate void ScriptExecuteHandler(string format, params object[] args);

	public class EngineService
	{
		public StandInEngine EditorEngine { get; } = new StandInEngine();

		/// <summary>
		/// The data compiles queued so far.
		/// </summary>
		public int DataCompiles => _data_compiles;

		/// <summary>
		/// Sends a Lua command: formatted in the invariant culture with args, as it is without.
		/// </summary>
		public void SendToEditors(string format, params object[] args)
		{
			EditorEngine.Run(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
		}

		public void EnqueueDataCompile()
		{
			Interlocked.Increment(ref _data_compiles);
			Console.WriteLine("[ENGINE] data compile queued");
		}

		/// <summary>
		/// Calls the handler for each engine message of that type, until the returned handle is disposed.
		/// </summary>
		public IDisposable AddEditorEngineMessageHandler(string type, Action<IEngine, Dictionary<string, object>> handler)
		{
			var registration = new Registration(this, type, handler);
			lock (_handlers)
				_handlers.Add(registration);
			return registration;
		}

		public void RemoveEditorEngineMessageHandler(IDisposable handler)
		{
			handler?.Dispose();
		}

		/// <summary>
		/// Delivers a message of the engine (its "type" and fields) to the handlers of its type.
		/// </summary>
		public void DeliverEngineMessage(Dictionary<string, object> message)
		{
			List<Registration> handlers;
			lock (_handlers)
				handlers = _handlers.Where(handler => handler.Type == (string)message["type"]).ToList();
			foreach (var handler in handlers)
				handler.Handler(EditorEngine, message);
		}

		private sealed class Registration : IDisposable
		{
			public Registration(EngineService service, string type, Action<IEngine, Dictionary<string, object>> handler)
			{
				_service = service;
				Type = type;
				Handler = handler;
			}

			public string Type { get; }

			public Action<IEngine, Dictionary<string, object>> Handler { get; }

			public void Dispose()
			{
				lock (_service._handlers)
					_service._handlers.Remove(this);
			}

			private readonly EngineService _service;
		}

		private readonly List<Registration> _handlers = new List<Registration>();
		private int _data_compiles;
	}

	public static class LuaUtils
	{
		/// <summary>
		/// The Lua string literal of the text.
		/// </summary>
		public static string ToSyntax(this string text)
		{
			return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
		}

		/// <summary>
		/// The Lua literal of a value: nil, a string, a boolean, a number, a table of a dictionary or a list, or
		/// what an <see cref="ILuaSerializable"/> writes.
		/// </summary>
		public static string ToSyntax(object value)
		{
			switch (value)
			{
				case null:
					return "nil";
				case string text:
					return text.ToSyntax();
				case bool flag:
					return flag ? "true" : "false";
				case ILuaSerializable serializable:
					return serializable.ToLua();
				case IDictionary members:
					return "{ " + string.Join(", ", members.Keys.Cast<object>().Select(key => $"[{ToSyntax(key)}] = {ToSyntax(members[key])}")) + " }";
				case IEnumerable items:
					return "{ " + string.Join(", ", items.Cast<object>().Select(ToSyntax)) + " }";
				case IFormattable number:
					return number.ToString(null, CultureInfo.InvariantCulture);
			}
			throw new ArgumentException($"{value.GetType()} has no Lua form.");
		}
	}

	public class DragData
	{
		public string Type { get; set; }

		/// <summary>
		/// The dragged items: a list of dictionaries.
		/// </summary>
		public object Items { get; set; }
	}

	public class EngineViewportService
	{
		public event Action<DragData> DragStarted;

		/// <summary>
		/// The user starts dragging something into the viewport.
		/// </summary>
		public void StartDrag(DragData drag_data)
		{
			DragStarted?.Invoke(drag_data);
		}
	}
}

namespace Stingray.Foundation.Unit
{
	/// <summary>
	/// A unit read from its .unit file.
	/// </summary>
	public class UnitResource
	{
		public UnitResource(Dictionary<string, object> unit)
		{
			if (unit.TryGetValue("script_data", out object script_data) && script_data is Dictionary<string, object> members)
				AddScriptData("", members);
			if (unit.TryGetValue("materials", out object materials) && materials is Dictionary<string, object> slots)
				MaterialSlots = slots.ToDictionary(slot => slot.Key, slot => slot.Value as string);
		}

		/// <summary>
		/// The script data values under dotted keys, such as "Wwise.bank_name".
		/// </summary>
		public Dictionary<string, object> ScriptDataDefaults { get; } = new Dictionary<string, object>();

		/// <summary>
		/// The material of each slot.
		/// </summary>
		public Dictionary<string, string> MaterialSlots { get; } = new Dictionary<string, string>();

		private void AddScriptData(string prefix, Dictionary<string, object> members)
		{
			foreach (var pair in members)
			{
				if (pair.Value is Dictionary<string, object> nested)
					AddScriptData(prefix + pair.Key + ".", nested);
				else
					ScriptDataDefaults[prefix + pair.Key] = pair.Value;
			}
		}
	}

	public class ContentDatabaseService
	{
		/// <summary>
		/// Finds units in the project, then in the core content below the core folder's parent.
		/// </summary>
		public ContentDatabaseService(Project.ProjectService project_service, string core_parent_directory)
		{
			_project_service = project_service;
			_core_parent_directory = core_parent_directory;
		}

		/// <summary>
		/// The unit of that resource name, None where there is none.
		/// </summary>
		public Option<UnitResource> GetUnit(string resource_name)
		{
			var folders = new List<string> { _core_parent_directory };
			_project_service.CurrentProject.Do(project => folders.Insert(0, project.SourceDirectory));
			return folders
				.Select(folder => Path.Combine(folder, resource_name + ".unit"))
				.Where(File.Exists)
				.Select(path => new UnitResource(SJSON.Load(path)))
				.FirstOrDefault()
				.ToOption();
		}

		private readonly Project.ProjectService _project_service;
		private readonly string _core_parent_directory;
	}
}
