using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using JetBrains.Annotations;
using Stingray.Foundation.Application;
using Stingray.Foundation.Asset;
using Stingray.Foundation.Connection;
using Stingray.Foundation.Engine;
using Stingray.Foundation.Host;
using Stingray.Foundation.Json;
using Stingray.Foundation.ObjectEditing;
using Stingray.Foundation.Project;
using Stingray.Foundation.Unit;
using Stingray.Foundation.Wwise;
using Stingray.Json;
using Stingray.Options;
using Stingray.ViewModel;
using Stingray.ViewModel.Attributes;

namespace Stingray.Module.Wwise
{
	/// <summary>
	/// Describes the Wwise-specific functionality the Stingray Editor supports.
	/// </summary>
	[RemoteIdentifier("Stingray.Module.Wwise")]
	public class WwiseModule : ObservableObject, IModule, IDisposable
	{
		/// <summary>
		/// Initializes a new <see cref="WwiseModule"/> object.
		/// </summary>
		/// <param name="asset_service">Service for registering asset behaviors in the editor.</param>
		/// <param name="content_database_service">Accesses the hash index of the project's content real.</param>
		/// <param name="data_locator_service">Gets a list of Wwise platforms supported by Stingray Editor.</param>
		/// <param name="element_service">Service for registering various editor behaviors for game object colors.</param>
		/// <param name="engine_service">Service for compiling and registering event notifications with the engine</param>
		/// <param name="engine_viewport_service">Expose services for the engine viewport.</param>
		/// <param name="host_service">Subscribes to the file monitoring event.</param>
		/// <param name="log_service">Service for interacting with the Stingray Editor's console.</param> 
		/// <param name="object_editing_service">Service declaring and provides specifications for rendering custom user interfaces in the Object Inspector.</param>
		/// <param name="project_service">Provides access to current project information.</param>
		/// <param name="stingray_dispatcher">Manager Viewmodel collection update.</param>
		/// <param name="marshalling_service">Registers the <see cref="WwiseModule"/> instance with the service to allow data store as viewmodels between Native and UI.</param>
		public WwiseModule(
			[NotNull] AssetService asset_service,
			[NotNull] ContentDatabaseService content_database_service,
			[NotNull] DataLocatorService data_locator_service,
			[NotNull] ElementService element_service,
			[NotNull] EngineService engine_service,
			[NotNull] EngineViewportService engine_viewport_service,
			[NotNull] HostService host_service,
			[NotNull] LogService log_service,
			[NotNull] ObjectEditingService object_editing_service,
			[NotNull] ProjectService project_service,
			[NotNull] IDispatcher stingray_dispatcher,
			[NotNull] MarshallingService marshalling_service)
		{
			if (asset_service == null)
				throw new ArgumentNullException(nameof(asset_service));

			if (content_database_service == null)
				throw new ArgumentNullException(nameof(content_database_service));

			if (data_locator_service == null)
				throw new ArgumentNullException(nameof(data_locator_service));

			if (element_service == null)
				throw new ArgumentNullException(nameof(element_service));

			if (engine_service == null)
				throw new ArgumentNullException(nameof(engine_service));

			if (engine_viewport_service == null)
				throw new ArgumentNullException(nameof(engine_viewport_service));

			if (host_service == null)
				throw new ArgumentNullException(nameof(host_service));

			if (log_service == null)
				throw new ArgumentNullException(nameof(log_service));

			if (object_editing_service == null)
				throw new ArgumentNullException(nameof(object_editing_service));

			if (project_service == null)
				throw new ArgumentNullException(nameof(project_service));

			_asset_service = asset_service;
			_content_database_service = content_database_service;
			_data_locator_service = data_locator_service;
			_engine_service = engine_service;
			_engine_viewport_service = engine_viewport_service;
			_host_service = host_service;
			_log_service = log_service;
			_project_service = project_service;
			_stingray_dispatcher = stingray_dispatcher;

			// Registration happens before menus and providers so the instance is reachable from
			// the UI once they can call into it.
			marshalling_service.RegisterInstance(this);

			RegisterMenu(host_service);
			element_service.RegisterElementNameProvider("wwise_event", "Wwise Events", EventNames);
			element_service.RegisterElementNameProvider("wwise_parameter", "Wwise Parameters", ParameterNames);
			element_service.RegisterElementNameProvider("wwise_aux_bus", "Wwise Aux Buses", AuxBusNames);
			element_service.RegisterElementNameProvider("wwise_trigger", "Wwise Triggers", TriggerNames);
			element_service.RegisterElementNameProvider("wwise_state_group", "Wwise State Groups", StateGroupNames);
			element_service.RegisterElementNameProvider("wwise_switch_group", "Wwise Switch Groups", SwitchGroupNames);
			element_service.RegisterElementNameProvider("wwise_state", "Wwise States", StateNames);
			element_service.RegisterElementNameProvider("wwise_switch_state", "Wwise Switch States", SwitchStateNames);

			// The preview must exist before ConfigurePropertyEditor, which hands it to the editing
			// descriptor.
			_wwise_preview = new WwisePreview(asset_service, engine_service, log_service, stingray_dispatcher,
				marshalling_service);
			ConfigureAssetService(asset_service);
			ConfigurePropertyEditor(object_editing_service);
		}

		/// <summary>
		/// Called after this module is loaded but before it is finalized.
		/// </summary>
		/// <param name="project_service">The current <see cref="ProjectService"/> instance.</param>
		[UsedImplicitly]
		public void Load([NotNull] ProjectService project_service)
		{
			// Handlers are attached here and detached in Unload, so the two must stay paired.
			_engine_viewport_service.DragStarted += HandleEngineViewportDragStarted;
			_project_service.EntriesRemoved += HandleAssetsRemoved;
			// With no game project open there is nothing to enable, as in HandleProjectChanged on
			// the next line.
			if (project_service.CurrentProject.IsSome)
				EnsureWwiseIsEnabledForGame(project_service.CurrentProject.Value);
			HandleProjectChanged(project_service.CurrentProject);
		}

		/// <summary>
		/// Called when this module is unloaded.
		/// </summary>
		[UsedImplicitly]
		public void Unload()
		{
			_engine_viewport_service.DragStarted -= HandleEngineViewportDragStarted;
			_project_service.EntriesRemoved -= HandleAssetsRemoved;
		}

		/// <summary>
		/// Closes the Wwise Authoring Tool if this module started it, and detaches this module and its preview
		/// from the host's services.
		/// </summary>
		public void Dispose()
		{
			CloseTool();
			_asset_service.ReleaseAssets -= HandleReleaseAssets;
			_asset_service.ReacquireAssets -= HandleReacquireAssets;
			_wwise_preview.Dispose();
		}

		#region Wwise project metadata accessors

		/// <summary>
		/// Returns the list of event names that are supported in the current game project.
		/// </summary>
		/// <param name="context">ElementContext allows for faceting in in/out categories.</param>
		public IEnumerable<string> EventNames(ElementContext context)
		{
			return MetadataListFromDictionaryKeys("events");
		}

		/// <summary>
		/// Returns the list of parameter names that are supported in the current game project.
		/// </summary>
		/// <param name="context">ElementContext allows for faceting in in/out categories.</param>
		public IEnumerable<string> ParameterNames(ElementContext context)
		{
			return MetadataListFromStringList("parameters");
		}

		/// <summary>
		/// Returns the list of auxbus names that are supported in the current game project.
		/// </summary>
		/// <param name="context">ElementContext allows for faceting in in/out categories.</param>
		public IEnumerable<string> AuxBusNames(ElementContext context)
		{
			return MetadataListFromStringList("aux_buses");
		}

		/// <summary>
		/// Returns the list of trigger names that are supported in the current game project.
		/// </summary>
		/// <param name="context">ElementContext allows for faceting in in/out categories.</param>
		public IEnumerable<string> TriggerNames(ElementContext context)
		{
			return MetadataListFromStringList("triggers");
		}

		/// <summary>
		/// Returns the list of state group names that are supported in the current game project.
		/// </summary>
		/// <param name="context">ElementContext allows for faceting in in/out categories.</param>
		public IEnumerable<string> StateGroupNames(ElementContext context)
		{
			return MetadataListFromDictionaryKeys("state_groups");
		}

		/// <summary>
		/// Returns the list of switch group names that are supported in the current game project.
		/// </summary>
		/// <param name="context">ElementContext allows for faceting in in/out categories.</param>
		public IEnumerable<string> SwitchGroupNames(ElementContext context)
		{
			return MetadataListFromDictionaryKeys("switch_groups");
		}

		/// <summary>
		/// Returns the list of state names that are supported in the current game project.
		/// </summary>
		/// <param name="context">ElementContext allows for faceting in in/out categories.</param>
		public IEnumerable<string> StateNames(ElementContext context)
		{
			return MetadataListFromDictionaryValueLists("state_groups");
		}

		/// <summary>
		/// Returns the list of switch state names that are supported in the current game project.
		/// </summary>
		/// <param name="context">ElementContext allows for faceting in in/out categories.</param>
		public IEnumerable<string> SwitchStateNames(ElementContext context)
		{
			return MetadataListFromDictionaryValueLists("switch_groups");
		}

		/// <summary>
		/// Loads the Wwise project metadata file in the projects settings directory as a dictionary.
		/// </summary>
		/// <returns> A dictionary containing all of the project metadata </returns>
		[NotNull]
		private Dictionary<string, object> LoadMetadata()
		{
			// Every failure path returns an empty dictionary, so the name accessors yield empty
			// lists rather than throwing.
			if (_project_service.CurrentProject.IsNone)
				return new Dictionary<string, object>();

			// look for all wwise project metadata files in the current project
			var files = _project_service.AllEntries
				.GetFilePaths("wwise_metadata")
				.ToList();
			if (files.Count == 0)
			{
				return new Dictionary<string, object>();
			}

			// With several metadata files only the first listed is used, after a warning.
			if (files.Count > 1)
			{
				Console.WriteLine(
					"[WARNING] Multiple Wwise project metadata files found. Using {0}.", files[0]);
			}

			string metadata_file = files[0];

			// A metadata path outside the project's entries yields empty metadata without a
			// warning.
			if (!_project_service.IsProjectEntry(metadata_file))
			{
				return new Dictionary<string, object>();
			}

			if (!File.Exists(metadata_file))
			{
				Console.WriteLine(
					"[WARNING] Wwise project metadata file not found. Please try regenerating Wwise banks.");
				return new Dictionary<string, object>();
			}

			return SJSON.Load(metadata_file);
		}

		/// <summary>
		/// Gets a list of a metadata value that itself is a list of strings
		/// </summary>
		/// <param name="key">PropertyName</param>
		/// <returns>String List of key</returns>
		[NotNull]
		private IEnumerable<string> MetadataListFromStringList([NotNull] string key)
		{
			// The metadata file is reloaded on every call, so picker lists reflect the file at the
			// time they are asked for.
			var metadata = LoadMetadata();
			if (!metadata.ContainsKey(key))
				return new List<string>();

			return JsonUtils
				.ParseJsonArray(metadata, key)
				.OfType<string>()
				.ToList();
		}

		/// <summary>
		/// Gets a list of a metadata value that itself is a dictionary containing multiple entries of complex objects. Returns the keys of that dictionary
		/// </summary>
		/// <param name="key">PropertyName</param>
		/// <returns>String List of requested properties key</returns>
		[NotNull]
		private IEnumerable<string> MetadataListFromDictionaryKeys([NotNull] string key)
		{
			var metadata = LoadMetadata();
			if (!metadata.ContainsKey(key))
			{
				return new List<string>();
			}

			return JsonUtils
				.ParseJsonObject(metadata, key)
				.Select(g => g.Key) // filter out only the keys
				.ToList();
		}

		/// <summary>
		/// Gets a list of a metadata value that itself is a dictionary where each key pair is a list of strings. Filters out all but the elements of those lists.
		/// </summary>
		/// <param name="key">PropertyName</param>
		/// <returns>String List of requested properties key</returns>
		[NotNull]
		private IEnumerable<string> MetadataListFromDictionaryValueLists([NotNull] string key)
		{
			var metadata = LoadMetadata();
			if (!metadata.ContainsKey(key))
			{
				return new List<string>();
			}

			var json_object = JsonUtils.ParseJsonObject(metadata, key);

			var return_list = new List<string>();
			foreach (var pair in json_object)
			{
				// Group values that are not lists are skipped; non-string entries inside a list
				// make the cast throw when added.
				if (pair.Value is List<object> list)
				{
					// States from all groups are merged into one flat list, so a name shared by
					// two groups appears twice.
					return_list.AddRange(list.Cast<string>());
				}
			}

			return return_list;
		}

		#endregion

		private void CloseTool()
		{
			if (_tool_process != null)
			{
				// The handle is cleared after stopping so a later close does nothing.
				_tool_process.ProcessStop();
				_tool_process = null;
			}
		}

		/// <summary>
		/// Load and active the current project's wwise project metadata.
		/// </summary>
		/// <param name="project_option">An option containing the game project.</param>
		private void HandleProjectChanged([NotNull] Option<Project> project_option)
		{
			// Any tool this module launched for the previous project is closed before the new
			// project is handled.
			CloseTool();

			//  Early-out if Game project does not exist
			if (project_option.IsNone)
				return;

			var game_project = project_option.Value;
			// Projects whose settings.ini lacks wwise.enabled = true skip config checks and
			// preview setup.
			if (!IsWwiseEnabledInSettings(game_project.SourceDirectory))
				return;

			var wwise_dir = WwiseProjectEditingUtil.WwiseProjectDirectory(game_project);
			// Ensures that at boot (before data compile) the Wwise project settings are brought up to date.
			if (Directory.Exists(wwise_dir) &&
			    !WwiseProjectEditingUtil.IsWwiseProjectConfigValid(_log_service, game_project))
			{
				_log_service.AddMessage(LogMessageType.Warning,
					"Wwise Audio Project settings are out-of-date. Attempting to update the project to current settings...");
				WwiseProjectEditingUtil.ConfigureWwiseProject(game_project);
			}

			_wwise_preview.HandleProjectChanged();
		}

		private void HandleAssetsRemoved(IEnumerable<DirectoryChangedEvent> changed_events)
		{
			// Removals raised while assets are being renamed are ignored; the rename sets this
			// flag between release and reacquire.
			if (_in_renaming)
			{
				return;
			}

			foreach (var file in changed_events.Select(change_event => change_event.FileEntry))
			{
				// Only removal of the exporter temp file queues a data compile; each such file in
				// the batch queues one.
				if (Path.GetFileName(file.Path) != "wwise_exporter_temp.txt")
					continue;

				_engine_service.EnqueueDataCompile();
			}
		}

		private void HandleOpenBankAsset(Project project, string absolute_asset_path)
		{
			var file_info = new FileInfo(absolute_asset_path);
			// Only existing files with the bank metadata extension prompt; the comparison is
			// case-sensitive.
			if (!file_info.Exists || file_info.Extension != ".wwise_bank_metadata")
			{
				return;
			}

			// Wwise bank assets are open-able dummy resources that do not offer any editing functionality in Lua.
			// In order to get around not having full fledged editing capabilities for these resources, we ask the user whether they would like to open the Wwise project.
			var buttons = new Dictionary<string, object>
			{
				{"buttons", new[] {"yes", "no"}},
				{"style", "information"}
			};

			var message = "Wwise Assets must be modified in the Wwise Authoring Tool. Open the Wwise Project in the tool?";

			MessageBoxResultOnDialogClose on_close = (accepted, value) =>
			{
				// The tool is launched only when the dialog is accepted with the "yes" button.
				if (accepted && value.IsSome && value.Value == "yes")
				{
					StartWwiseAuthoringForGame();
				}
			};

			_host_service.OpenMessageBoxDialog("Open Wwise Bank", message, buttons, on_close, new Size(320, 240));
		}

		/// <summary>
		/// Configure behaviors on the asset services.
		/// </summary>
		/// <param name="asset_service">Service for registering asset behaviors in the editor.</param>
		private void ConfigureAssetService(AssetService asset_service)
		{
			asset_service.RegisterInvoker("wwise_bank_metadata", HandleOpenBankAsset);
			asset_service.RegisterSelector("wwise_bank_metadata", WwiseResourceModelSelector);
			asset_service.ReleaseAssets += HandleReleaseAssets;
			asset_service.ReacquireAssets += HandleReacquireAssets;
		}

		private void HandleReleaseAssets(object sender, RenameEvent evt)
		{
			// Set while a rename is in progress so HandleAssetsRemoved skips the removal events it
			// produces.
			_in_renaming = true;
		}

		private void HandleReacquireAssets(object sender, RenameEvent evt)
		{
			_in_renaming = false;
		}

		/// <summary>
		/// Configure how to display properties and property groups in the object inspector. 
		/// </summary>
		/// <param name="object_editing_service">Service declaring and provides specifications for rendering custom user interfaces in the Object Inspector.</param>
		private void ConfigurePropertyEditor(ObjectEditingService object_editing_service)
		{
			var object_editing_configuration = new ObjectEditingConfiguration(WwiseEditingConfigurationName)
			{
				ObjectDescriptors = new Dictionary<Type, ObjectEditingDescriptor>
				{
					{
						typeof(WwiseBank),
						new WwiseEditingDescriptor(_engine_service, _wwise_preview, _data_locator_service)
					}
				}
			};

			object_editing_service.RegisterPropertyConfiguration(object_editing_configuration);
		}

		/// <summary>
		/// Returns the loaded wwise metadata file
		/// </summary>
		/// <param name="project">The game project</param>
		/// <param name="asset_full_path">The current selected project's path</param>
		/// <returns>An option containing the wwise metadata</returns>
		[NotNull]
		private Option<IAsset> WwiseResourceModelSelector([NotNull] Project project, string asset_full_path)
		{
			if (project == null)
				throw new ArgumentNullException(nameof(project));
			return Option
				.Some(WwiseBank.Load(project, asset_full_path))
				.OfType<IAsset>();
		}

		/// <summary>
		/// Launches Wwise via the settings found in projects settings.ini
		/// </summary>
		private void StartWwiseAuthoringForGame()
		{
			// find the path to the Wwise executable on the developer's machine
			string path_to_ide =
				Path.GetDirectoryName(ToolChainConfiguration.ToolsDirectory)
				+ "\\tools_external\\wwise\\x64\\Release\\bin";

			// Without a project the tool is launched with an empty argument, opening no project.
			string path_to_wproj = _project_service.CurrentProject.IsNone
				? ""
				: PathUtils.GetWithSystemSlashes(WwiseProjectEditingUtil.WwiseProjectFilepath(_project_service.CurrentProject.Value)).Quote();

			// The handle is kept so CloseTool and Dispose can stop the process later.
			_tool_process =
				ToolLauncher.TryFocusOrStartTool(path_to_ide, "Wwise", path_to_wproj, WwiseCloseHandler, true);
		}

		/// <summary>
		/// Invoked by the ToolLauncher to determine of it is permissible to close Wwise.
		/// </summary>
		/// <param name="process">The Wwise process</param>
		public bool WwiseCloseHandler(Process process)
		{
			//  Wwise is permitted to close at any time
			return true;
		}

		/// <summary>
		/// Registers all the menus available for Wwise.
		/// </summary>
		/// <param name="host_service">Service for expanding the host application's functionality.</param>
		public void RegisterMenu(HostService host_service)
		{
			host_service.RegisterMenuAction(new MenuAction("Window/Wwise Audio", StartWwiseAuthoringForGame, 220));
			host_service.RegisterMenuAction(new MenuAction("File/New Wwise Project", HandleMenuCreateWwiseProject, 390));

			host_service.RegisterMenuAction(new MenuAction(
				"File/Settings/Update Wwise Project Settings", HandleMenuUpdateWwiseProject, 10));
		}

		/// <summary>
		/// Returns True if the UpdateWwiseProjectSettings succeeded.
		/// </summary>
		public bool UpdateWwiseProjectSettings()
		{
			// Assumes a project is loaded; Value is read without checking IsNone.
			return WwiseProjectEditingUtil.ConfigureWwiseProject(_project_service.CurrentProject.Value);
		}

		/// <summary>
		/// Handles the Update Wwise Project Settings menu action.
		/// </summary>
		private void HandleMenuUpdateWwiseProject()
		{
			if (_project_service.CurrentProject.IsNone)
			{
				Console.WriteLine("[WARNING] Update Wwise Project failed: No Game Project loaded.");
				return;
			}

			string message;
			if (WwiseProjectEditingUtil.ConfigureWwiseProject(_project_service.CurrentProject.Value))
			{
				message = "Wwise Project settings updated.";
			}
			else
			{
				message = "Failed to update Wwise Project settings. See log for details.";
			}

			var buttons = new Dictionary<string, object>
			{
				{"buttons", new[] {"ok"}},
				{"style", "information"}
			};

			_host_service.OpenMessageBoxDialog("Open Wwise Bank", message, buttons, (accepted, value) => { },
				new Size(320, 240));
		}

		/// <summary>
		/// Handles the New Wwise Project menu action.
		/// </summary>
		private void HandleMenuCreateWwiseProject()
		{
			CreateWwiseProjectResult result;

			if (_project_service.CurrentProject.IsNone)
			{
				result = CreateWwiseProjectResult.NoGameProject;
				Console.WriteLine("[WARNING] Wwise Project Create failed: No Game Project loaded.");
			}
			else
			{
				var game_project = _project_service.CurrentProject.Value;
				result = CreateWwiseProject(game_project);
				if (result == CreateWwiseProjectResult.Success)
				{
					// Settings are configured only after a successful creation; its own result is
					// not reported.
					WwiseProjectEditingUtil.ConfigureWwiseProject(game_project);
				}
			}

			ShowCreateWwiseProjectResult(result);
		}

		/// <summary>
		/// Shows a dialog with the launch result
		/// </summary>
		/// <param name="result">Launch result</param>
		private void ShowCreateWwiseProjectResult(CreateWwiseProjectResult result)
		{
			var buttons = new Dictionary<string, object>
			{
				{"buttons", new[] {"ok"}},
				{"style", "information"}
			};

			string message;
			switch (result)
			{
				case CreateWwiseProjectResult.Success:
					message = "Wwise Project successfully created.";
					break;
				case CreateWwiseProjectResult.NoGameProject:
					message = "No Wwise Project created because no Game Project is loaded.";
					break;
				case CreateWwiseProjectResult.AlreadyExists:
					message = "No Wwise Project created because it already exists.";
					break;
				case CreateWwiseProjectResult.SettingsFound:
					message = "No Wwise Project created because settings.ini has Wwise config.";
					break;
				case CreateWwiseProjectResult.Failed:
					message = "No Wwise Project created. Failed to copy project to destination.";
					break;
				default:
					message = "Something unexpected went wrong.";
					break;
			}

			_host_service.OpenMessageBoxDialog("New Wwise Project", message, buttons, (e, g) => { }, new Size(320, 240));
		}

		/// <summary>
		/// Result from a Create Wwise project menu action.
		/// </summary>
		private enum CreateWwiseProjectResult
		{
			/// <summary>
			/// The Wwise project was succesfully created.
			/// </summary>
			Success = 0,

			/// <summary>
			/// No Wwise project was created because there is no Game Project loaded.
			/// </summary>
			NoGameProject,

			/// <summary>
			/// No Wwise project was created because it already exists.
			/// </summary>
			AlreadyExists,

			/// <summary>
			/// No Wwise project was created because the game project settings.ini has Wwise settings.
			/// </summary>
			SettingsFound,

			/// <summary>
			/// The Wwise project creation failed due to a copy failure.
			/// </summary>
			Failed
		}

		/// <summary>
		/// Returns the Wwise section in the game project settings.ini.
		/// </summary>
		/// <param name="game_project_directory">The path to the Game Project.</param>
		/// <returns><see cref="ConfigValue"/> containing the Wwise settings section.</returns>
		private static ConfigValue GetWwiseEngineSettings(string game_project_directory)
		{
			var game_project_settings = SJSON.Load(Path.Combine(game_project_directory, "settings.ini"));
			return game_project_settings["wwise"];
		}

		/// <summary>
		/// True if Wwise is enabled in the project's settings.ini, else False.
		/// </summary>
		/// <param name="game_project_directory">The path to the Game Project.</param>
		/// <returns>True if the Wwise settings section has enabled set to true.</returns>
		private bool IsWwiseEnabledInSettings(string game_project_directory)
		{
			var wwise_settings = GetWwiseEngineSettings(game_project_directory);
			// A missing section or a non-bool enabled value both count as disabled.
			if(!wwise_settings.Exists)
				return false;
			var enabled = wwise_settings["enabled"];

			if (!enabled.IsBool)
				return false;

			return enabled.ToBool();
		}

		/// <summary>
		/// Copies an empty Wwise project to the location referenced in the settings.ini file.
		/// </summary>
		/// <param name="project">The game project.</param>
		/// <returns>A <see cref="CreateWwiseProjectResult"/> describing the results of the operation.</returns>
		private CreateWwiseProjectResult CreateWwiseProject(Project project)
		{
			if (project == null || project.SourceDirectory == null)
				throw new ArgumentNullException(nameof(project));

			var wwise_proj_filepath = WwiseProjectEditingUtil.WwiseProjectFilepath(project);
			var wwise_dir = Path.GetDirectoryName(wwise_proj_filepath);

			// Check Wwise project already exists
			if (Directory.Exists(wwise_dir) && File.Exists(wwise_proj_filepath))
			{
				Console.WriteLine("[ERROR] No Wwise Project created. Found Wwise project at `{0}`.",
					wwise_dir);
				return CreateWwiseProjectResult.AlreadyExists;
			}

			// Check settings.ini already has wwise project path
			if (GetWwiseEngineSettings(project.SourceDirectory).Exists)
			{
				Console.WriteLine("[ERROR] No Wwise Project created. Found Wwise settings in settings.ini.");
				return CreateWwiseProjectResult.SettingsFound;
			}

			// Use the empty Wwise project template
			var wwise_template_dir = WwiseTemplateDirectory;
			var template_file = Path.Combine(wwise_template_dir, "empty_wwise.wproj");
			if (!File.Exists(template_file))
			{
				Console.WriteLine("[ERROR] No Wwise Project created. No Wwise template project found at `{0}`.",
					template_file);
				return CreateWwiseProjectResult.Failed;
			}

			// Destination directory of the new Wwise project
			var dest = project.ProjectFileDirectory + "_wwise";
			if (!string.IsNullOrWhiteSpace(wwise_proj_filepath))
			{
				dest = Path.GetDirectoryName(wwise_proj_filepath) ?? dest;
			}

			try
			{
				// Copy template into new directory and rename
				DirectoryUtils.XCopy(wwise_template_dir, dest);
				// The template file is renamed after the game project, e.g. project "demo" gives
				// "demo_wwise.wproj".
				string project_file = Path.Combine(dest, project.Name + "_wwise.wproj");
				File.Move(Path.Combine(dest, "empty_wwise.wproj"), project_file);

				// Enable wwise and add path to settings.ini
				project.AppendProjectSettingsIni("\r\nwwise = {\r\n\tenabled = true\r\n\tdata_dir = \"content/audio\"\r\n}\r\n");
				project.SetSettingFileSystemPath(dest, "libraries", "wwise", "root_folder");
				string project_file_relative = PathUtils.MakeRelative(dest, project_file);
				project.SetProjectSettings(project_file_relative, "libraries", "wwise", "project_file");
			}
			catch (Exception)
			{
				Console.WriteLine("[ERROR] Failed to copy Wwise project to `{0}`.",
					dest);
				return CreateWwiseProjectResult.Failed;
			}

			Console.WriteLine("[INFO] Wwise Project {0} successfully created.", dest);
			return CreateWwiseProjectResult.Success;
		}
		[NotNull]
		private static string WwiseTemplateDirectory
		{
			get
			{
				var absolute_app_path = Assembly.GetAssembly(typeof(WwiseModule)).Location;
				// Three directory levels up from the assembly location is where the templates
				// folder is expected.
				var wwise_app_dir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(absolute_app_path)));

				// Find the Wwise template project in the new Editor
				if (wwise_app_dir == null)
				{
					throw new NullReferenceException("path");
				}
				return Path.Combine(wwise_app_dir, "templates", "empty_wwise");
			}
		}

		/// <summary>
		/// Creates the game project's Wwise directory if Wwise is enabled in its settings.ini.
		/// This ensures we can copy a Wwise project template into the Game Project Wwise directory without error.
		/// </summary>
		private void EnsureWwiseIsEnabledForGame(Project game_project)
		{
			// The directory is only created for projects with Wwise enabled, so creating a project
			// from a template later does not fail on a missing folder.
			if (!IsWwiseEnabledInSettings(game_project.SourceDirectory))
				return;
			var game_project_wwise_dir = WwiseProjectEditingUtil.GetGameProjectWwiseDir(game_project.SourceDirectory);
			var wwise_game_project_path = Path.Combine(game_project.SourceDirectory, game_project_wwise_dir);
			if (!Directory.Exists(wwise_game_project_path))
			{
				Directory.CreateDirectory(wwise_game_project_path);
			}
		}

		private static void Invoke(ScriptExecuteHandler action, string format, params object[] args)
		{
			// With no args the format string is used as is, so literal braces in a Lua command
			// need no escaping; with args, invariant culture keeps numbers culture-neutral in the
			// script.
			string command = (args.Length == 0
				? format
				: string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
			// The command is wrapped so the engine's temp byte count is saved before it runs and
			// restored after, keeping any temp allocations it makes from outliving it.
			string preserved_command =
				$"local _temp_size = stingray.Script.temp_byte_count(); " +
				$"{command}; " +
				$"stingray.Script.set_temp_byte_count(_temp_size)";
			action(preserved_command);
		}

		/// <summary>
		/// React to the beginning of a drag event.
		/// </summary>
		/// <param name="drag_data">The dragged object's information.</param>
		private void HandleEngineViewportDragStarted(DragData drag_data)
		{
			// Only Wwise event drags are handled; other drag types are left to other handlers.
			if (drag_data.Type != "wwise-event")
				return;


			WwiseUnitSerializer resource_data = null;

			// When the unit is not found in the content database, resource_data stays null and the
			// placeable command is built with a null serializer.
			_content_database_service.GetUnit("core/units/wwise_source")
				.Do(resource => resource_data = new WwiseUnitSerializer(resource, drag_data));

			// The Coordinator: begin listening for mouse events and update the drag indicator
			GetShowPlaceableCommand(resource_data)
				.MatchDo(
					command => Invoke(_engine_service.SendToEditors, "{0}", command),
					() => Invoke(_engine_service.SendToEditors, "LevelEditing:set_placeable(nil, nil, nil)")
				);

			// The drag is started after the placeable is set, so the editor's drag uses the Wwise
			// source unit just configured.
			_engine_service.SendToEditors("Editor:drag_start(\"{0}\", \"{1}\")", "unit",
				PathUtils.RemoveExtension("core/units/wwise_source"));
		}

		/// <summary>
		///	Returns the Coordinator: begin listening for mouse events and update the drag indicator
		/// </summary>
		/// <param name="unit_resource">The serializer of the dragged Wwise unit.</param>
		/// <returns> The lua command that begins a drag. </returns>
		[NotNull]
		private Option<string> GetShowPlaceableCommand([CanBeNull] ILuaSerializable unit_resource)
		{
			// Both options are always Some, so the None branch of the match is never taken here.
			return Option
				.Zip(
					"unit".ToOption(),
					"core/units/wwise_source".ToOption(), Tuple.Create)
				.MatchFlatMap(
					tuple =>
					{
						var resource_type = tuple.Item1;
						var resource_name = tuple.Item2;
						var resource_data = LuaUtils.ToSyntax(unit_resource);

						string script = string.Format(
							"LevelEditing:set_placeable({0}, {1}, {2})", 
							resource_type.Quote(), // quote this value
							resource_name.Quote(), // quote this value
							resource_data);
						return Option.Some(script);
					}, 
					Option.None<string>);
		}

		/// <summary>
		/// Collects the "script_data" and "materials" for a WwiseUnit in the format required by LevelEditing.lua.
		/// </summary>
		private class WwiseUnitSerializer : ILuaSerializable
		{
			public WwiseUnitSerializer([NotNull] UnitResource unit_resource, [NotNull] DragData drag_data)
			{
				_unit_resource = unit_resource;

				// Only the first dragged item is read; it must be a dictionary holding "bank" and
				// "event" keys, otherwise this throws.
				var data = ((List<object>)drag_data.Items)[0] as Dictionary<string, object>;
				_bank_resource_name = data["bank"].ToString();
				_event_name = data["event"].ToString();
			}

			public string ToLua()
			{
				var result = new StringBuilder();
				result.Append("{ ");

				// Script data defaults are copied into a new dictionary so the overrides below do
				// not change the unit resource's own defaults.
				var script_data = _unit_resource.ScriptDataDefaults.ToDictionary(pair => pair.Key, pair => (IConvertible)pair.Value);

				// The dragged bank and event override any defaults of the same keys in the unit's
				// script data.
				script_data["Wwise.bank_name"] = _bank_resource_name;
				script_data["Wwise.event_name"] = _event_name;

				result.AppendFormat("script_data = {0}, ", LuaUtils.ToSyntax(script_data));
				result.AppendFormat("materials = {0}, ", LuaUtils.ToSyntax(_unit_resource.MaterialSlots));

				result.Append(" }");

				return result.ToString();
			}

			[NotNull]
			private readonly UnitResource _unit_resource;

			private readonly string _event_name;

			private readonly string _bank_resource_name;
		}


		/// <summary>
		/// File extension of Wwise event resources.
		/// </summary>
		public const string WwiseEventExtension = ".wwise_event";

		/// <summary>
		/// Name of the ObjectEditingConfiguration registered by this module.
		/// </summary>
		private const string WwiseEditingConfigurationName = "WwiseEditingConfiguration";

		[NotNull] private readonly AssetService _asset_service;
		[NotNull] private readonly ContentDatabaseService _content_database_service;
		[NotNull] private readonly DataLocatorService _data_locator_service;
		[NotNull] private readonly EngineService _engine_service;
		[NotNull] private readonly EngineViewportService _engine_viewport_service;
		[NotNull] private readonly HostService _host_service;
		[NotNull] private readonly LogService _log_service;
		[NotNull] private readonly ProjectService _project_service;
		[NotNull] private readonly IDispatcher _stingray_dispatcher;
		[CanBeNull] private Process _tool_process;
		private bool _in_renaming;
		[NotNull] private readonly WwisePreview _wwise_preview;
	}
}
