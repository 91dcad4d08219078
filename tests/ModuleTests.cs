/*
 * Checks what WwiseModule.Load registers with the host and how the module then reacts. This covers
 * the name pickers fed from .wwise_metadata files, dragging a Wwise event into the viewport, and a
 * data compile queued when the exporter's temp file is removed. Unload is checked to stop the drag
 * and file-removal reactions. Engine commands are compared as exact strings, so spacing and
 * quoting in them matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stingray.Foundation.Engine;
using Stingray.Foundation.Host;
using Stingray.Foundation.Wwise;
using Xunit;

namespace Stingray.Module.Wwise.Tests
{
	public class ModuleTests
	{
		[Fact]
		public void LoadRegistersEverythingWithTheHostAndMakesTheWwiseDataFolder()
		{
			using var game = new GameProject();
			game.Module.Load(game.Host.ProjectService);

			// The menu items are expected in this registration order.
			Assert.Equal(new[] { "Window/Wwise Audio", "File/New Wwise Project", "File/Settings/Update Wwise Project Settings" },
				game.Host.HostService.MenuActions.Select(menu_action => menu_action.Path));
			// Eight picker types, one for each kind of name the metadata file holds, including
			// states and switch states.
			Assert.Equal(new[] { "wwise_event", "wwise_parameter", "wwise_aux_bus", "wwise_trigger", "wwise_state_group",
				"wwise_switch_group", "wwise_state", "wwise_switch_state" }, game.Host.ElementService.Providers.Keys);
			Assert.Equal("WwiseEditingDescriptor", game.Host.ObjectEditingService.GetDescriptor(typeof(WwiseBank)).GetType().Name);
			Assert.Same(game.Module, game.Host.MarshallingService.GetInstance("Stingray.Module.Wwise"));
			Assert.Equal("WwisePreview", game.Host.MarshallingService.GetInstance("Stingray.Module.WwisePreview").GetType().Name);
			// Load makes the data_dir folder named in settings.ini, which is content/audio under
			// WwiseEnabled.
			Assert.True(Directory.Exists(Path.Combine(game.Folder, "content", "audio")));

			game.Write("content/audio/Init.wwise_bank_metadata", "events = { Play_Music = {} }");
			Assert.IsType<WwiseBank>(game.Host.AssetService.GetManagedAsset("content/audio/Init.wwise_bank_metadata").Value);
			game.Host.AssetService.OpenAsset("content/audio/Init.wwise_bank_metadata");
			// Opening a bank shows exactly one dialog, the question about the authoring tool.
			Assert.Single(game.Host.HostService.Dialogs);

			// With no game project open, Load skips the project's setup.
			var no_project = new StandInHost(null, new StringReader(""));
			no_project.Construct<WwiseModule>().Load(no_project.ProjectService);
		}

		private static string Names(GameProject game, string type)
		{
			return string.Join(" ", game.Host.ElementService.GetElementNames(type));
		}

		[Fact]
		public void TheNamePickersListTheWwiseMetadataOfTheProject()
		{
			using var game = new GameProject();
			game.Module.Load(game.Host.ProjectService);
			// States are gathered from every state group and switch states from every switch group
			// in file order, so Surface's two come before Door's one.
			game.Write("content/audio/project.wwise_metadata", @"
events = { Play_Music = {} Stop_Music = {} }
parameters = [ ""Volume"" ""Pitch"" ]
aux_buses = [ ""Reverb"" ]
triggers = [ ""Hit"" ]
state_groups = { Mood = [ ""Calm"" ""Tense"" ] }
switch_groups = { Surface = [ ""Grass"" ""Stone"" ] Door = [ ""Open"" ] }");

			Assert.Equal("Play_Music Stop_Music", Names(game, "wwise_event"));
			Assert.Equal("Volume Pitch", Names(game, "wwise_parameter"));
			Assert.Equal("Reverb", Names(game, "wwise_aux_bus"));
			Assert.Equal("Hit", Names(game, "wwise_trigger"));
			Assert.Equal("Mood", Names(game, "wwise_state_group"));
			Assert.Equal("Surface Door", Names(game, "wwise_switch_group"));
			Assert.Equal("Calm Tense", Names(game, "wwise_state"));
			Assert.Equal("Grass Stone Open", Names(game, "wwise_switch_state"));
		}

		[Fact]
		public void TheNamePickersAreEmptyWithoutMetadataOrKeyAndUseTheFirstOfSeveralFiles()
		{
			using var game = new GameProject();
			game.Module.Load(game.Host.ProjectService);
			// With no metadata file in the project, every provider lists nothing.
			Assert.All(game.Host.ElementService.Providers.Keys, type => Assert.Empty(Names(game, type)));

			// With two metadata files only the one found first is read. a/first sorts ahead of
			// b/second, so b/second's trigger is not listed.
			game.Write("a/first.wwise_metadata", "events = { Play = {} }");
			game.Write("b/second.wwise_metadata", "events = { Stop = {} } triggers = [ \"Hit\" ]");
			Assert.Equal("Play", Names(game, "wwise_event"));
			Assert.Empty(Names(game, "wwise_trigger"));
		}

		private static void DragEvent(GameProject game)
		{
			// A wwise-event drag carrying one item that names the bank resource and the event.
			game.Host.EngineViewportService.StartDrag(new DragData
			{
				Type = "wwise-event",
				Items = new List<object> { new Dictionary<string, object> { { "bank", "content/audio/Init" }, { "event", "Play_Music" } } }
			});
		}

		private static string Placeable(string data)
		{
			// Each placement is wrapped in saving and restoring the script temp byte count.
			return "local _temp_size = stingray.Script.temp_byte_count(); " +
				$"LevelEditing:set_placeable(\"unit\", \"core/units/wwise_source\", {data}); stingray.Script.set_temp_byte_count(_temp_size)";
		}

		private const string DragStart = "Editor:drag_start(\"unit\", \"core/units/wwise_source\")";

		[Fact]
		public void DraggingAWwiseEventPlacesAWwiseSourceWithTheBankAndEvent()
		{
			using var game = new GameProject();
			game.Module.Load(game.Host.ProjectService);
			DragEvent(game);

			// The placeable carries the bank and event as script data along with the icon
			// material, and drag_start follows the placement.
			Assert.Equal(new[]
			{
				Placeable("{ script_data = { [\"Wwise.bank_name\"] = \"content/audio/Init\", [\"Wwise.event_name\"] = \"Play_Music\" }, " +
					"materials = { [\"icon\"] = \"core/units/wwise_source_icon\" },  }"),
				DragStart
			}, game.Host.EngineService.EditorEngine.Commands);
		}

		[Fact]
		public void OtherDragsSendNothingAMissingUnitPlacesNilAndUnloadStopsListening()
		{
			// A core folder under a fresh temp path holds no wwise_source unit, so the placement
			// data becomes nil.
			using var game = new GameProject(core_parent_directory: Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
			game.Module.Load(game.Host.ProjectService);
			// A drag of any other type sends no engine command.
			game.Host.EngineViewportService.StartDrag(new DragData { Type = "unit" });
			Assert.Empty(game.Host.EngineService.EditorEngine.Commands);

			DragEvent(game);
			Assert.Equal(new[] { Placeable("nil"), DragStart }, game.Host.EngineService.EditorEngine.Commands);

			game.Module.Unload();
			DragEvent(game);
			// The count stays at the two commands sent before Unload, so the drag handler no
			// longer reacts.
			Assert.Equal(2, game.Host.EngineService.EditorEngine.Commands.Count);
		}

		private static void Delete(GameProject game, string path)
		{
			// The file is written first so there is something to delete. ChangeOnDisk then waits
			// until the watcher has reported the removal, so the assertion sees its effect.
			string full_path = game.Write(path, ".");
			game.Host.ProjectService.ChangeOnDisk(() => File.Delete(full_path));
		}

		[Fact]
		public void RemovingTheExporterTempFileQueuesADataCompile()
		{
			using var game = new GameProject();
			game.Module.Load(game.Host.ProjectService);

			Delete(game, "content/audio/wwise_exporter_temp.txt");
			// Exactly one compile is queued for the single removal.
			Assert.Equal(1, game.Host.EngineService.DataCompiles);
		}

		[Fact]
		public void OtherRemovalsRenamesAndRemovalsAfterUnloadQueueNoDataCompile()
		{
			using var game = new GameProject();
			game.Module.Load(game.Host.ProjectService);

			// Removing a file with any other name in the data folder queues nothing.
			Delete(game, "content/audio/other.txt");
			game.Write("content/audio/wwise_exporter_temp.txt", ".");
			// Renaming the temp file away, unlike deleting it, queues no compile.
			game.Host.AssetService.RenameAsset("content/audio/wwise_exporter_temp.txt", "content/audio/renamed.txt");
			game.Module.Unload();
			// After Unload, even deleting the temp file queues nothing.
			Delete(game, "content/audio/wwise_exporter_temp.txt");

			Assert.Equal(0, game.Host.EngineService.DataCompiles);
		}
	}
}
