// Stand-in for the host editor: its menus, message boxes, marshalling, and the host itself, which makes the services
// for a game-project folder and constructs a module with them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Stingray.Foundation.Application;
using Stingray.Foundation.Asset;
using Stingray.Foundation.Connection;
using Stingray.Foundation.Engine;
using Stingray.Foundation.ObjectEditing;
using Stingray.Foundation.Project;
using Stingray.Foundation.Unit;
using Stingray.Options;
using Stingray.ViewModel;
using Stingray.ViewModel.Attributes;

namespace Stingray.Foundation.Host
{
	public delegate void MessageBoxResultOnDialogClose(bool accepted, Option<string> value);

	public class MenuAction
	{
		public MenuAction(string path, Action action, int order)
		{
			Path = path;
			Action = action;
			Order = order;
		}

		public string Path { get; }

		public Action Action { get; }

		public int Order { get; }
	}

	public class HostService
	{
		/// <summary>
		/// The answers to message boxes are read from the reader, a line each.
		/// </summary>
		public HostService(TextReader answers)
		{
			_answers = answers;
		}

		public List<MenuAction> MenuActions { get; } = new List<MenuAction>();

		/// <summary>
		/// The messages of the message boxes shown, in order.
		/// </summary>
		public List<string> Dialogs { get; } = new List<string>();

		public void RegisterMenuAction(MenuAction menu_action)
		{
			MenuActions.Add(menu_action);
		}

		/// <summary>
		/// A click on the menu item of that path.
		/// </summary>
		public void RunMenuItem(string path)
		{
			MenuActions.Single(menu_action => menu_action.Path == path).Action();
		}

		/// <summary>
		/// Shows the title, message and buttons and reads the button chosen; any other answer closes the box.
		/// </summary>
		public void OpenMessageBoxDialog(string title, string message, Dictionary<string, object> options,
			MessageBoxResultOnDialogClose on_close, Size size)
		{
			var buttons = (string[])options["buttons"];
			Dialogs.Add(message);
			Console.WriteLine($"[{title}] {message} [{string.Join("/", buttons)}]");
			string answer = _answers.ReadLine()?.Trim();
			bool accepted = buttons.Contains(answer);
			on_close(accepted, accepted ? Option.Some(answer) : Option.None<string>());
		}

		private readonly TextReader _answers;
	}

	/// <summary>
	/// The host editor: its services for a game-project folder (null for none), with the stand-in's folders
	/// three levels above this assembly.
	/// </summary>
	public class StandInHost
	{
		public StandInHost(string project_directory, TextReader answers, string core_parent_directory = null)
		{
			string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(StandInHost).Assembly.Location), "..", ".."));
			ToolChainConfiguration.ToolsDirectory = Path.Combine(root, "stubs", "tools");
			ProjectService = new ProjectService(project_directory);
			AssetService = new AssetService(ProjectService);
			ContentDatabaseService = new ContentDatabaseService(ProjectService, core_parent_directory ?? Path.Combine(root, "stubs"));
			DataLocatorService = new DataLocatorService(Path.Combine(root, "src", "plugins"));
			HostService = new HostService(answers);
		}

		public AssetService AssetService { get; }
		public ContentDatabaseService ContentDatabaseService { get; }
		public DataLocatorService DataLocatorService { get; }
		public ElementService ElementService { get; } = new ElementService();
		public EngineService EngineService { get; } = new EngineService();
		public EngineViewportService EngineViewportService { get; } = new EngineViewportService();
		public HostService HostService { get; }
		public LogService LogService { get; } = new LogService();
		public ObjectEditingService ObjectEditingService { get; } = new ObjectEditingService();
		public ProjectService ProjectService { get; }
		public IDispatcher Dispatcher { get; } = new ViewModel.Dispatcher();
		public MarshallingService MarshallingService { get; } = new MarshallingService();

		/// <summary>
		/// Constructs a module, handing each constructor parameter the service of its type.
		/// </summary>
		public T Construct<T>()
		{
			var services = GetType().GetProperties().Select(property => property.GetValue(this)).ToList();
			var constructor = typeof(T).GetConstructors().Single();
			return (T)constructor.Invoke(constructor.GetParameters()
				.Select(parameter => services.First(parameter.ParameterType.IsInstanceOfType)).ToArray());
		}
	}
}

namespace Stingray.Foundation.Connection
{
	/// <summary>
	/// Makes instances reachable from the UI by their remote identifier.
	/// </summary>
	public class MarshallingService
	{
		public void RegisterInstance(ObservableObject instance)
		{
			_instances[instance.GetType().GetCustomAttribute<RemoteIdentifierAttribute>().Identifier] = instance;
		}

		public object GetInstance(string identifier)
		{
			return _instances[identifier];
		}

		/// <summary>
		/// A call from the UI to a public method of a marshalled instance.
		/// </summary>
		public object Invoke(string identifier, string method, params object[] args)
		{
			object instance = GetInstance(identifier);
			return instance.GetType().GetMethod(method).Invoke(instance, BindingFlags.DoNotWrapExceptions, null, args, null);
		}

		private readonly Dictionary<string, ObservableObject> _instances = new Dictionary<string, ObservableObject>();
	}
}
