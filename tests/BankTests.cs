/*
 * Drives a Wwise bank asset through the host. It covers loading the bank from its
 * .wwise_bank_metadata file, its editing descriptor and explorer page, and previewing events
 * through the object registered as Stingray.Module.WwisePreview. It also covers engine finished
 * messages and the undoable reload from JSON. Engine effects are checked through the command
 * strings the editor engine records. A playing event shows up as repeated update commands that
 * keep arriving while the test sleeps, so the tests copy the command list under its lock and poll
 * for growth.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using Stingray.Foundation.Wwise;
using Stingray.Json;
using Stingray.Module.Wwise.ViewModels;
using Stingray.Undo;
using Xunit;

namespace Stingray.Module.Wwise.Tests
{
	public class BankTests
	{
		/// <summary>
		/// This command is recorded repeatedly while a previewed event plays; AssertUpdates counts
		/// it.
		/// </summary>
		private const string Update = "LevelEditing:update_wwise(LevelEditing.world)";

		private static WwiseBank LoadBank(GameProject game)
		{
			// The module is loaded before the metadata is written. GetManagedAsset then returns
			// the WwiseBank built from that file, with its events in file order.
			game.Module.Load(game.Host.ProjectService);
			game.Write("content/audio/Init.wwise_bank_metadata", "events = { Play_Music = {} Stop_Music = {} }");
			return (WwiseBank)game.Host.AssetService.GetManagedAsset("content/audio/Init.wwise_bank_metadata").Value;
		}

		private static void Preview(GameProject game, string method, params object[] args)
		{
			// Looks up the preview object by its registered name and calls the method with the
			// arguments. Exceptions thrown by the preview reach the test, which is what the
			// Assert.Throws checks rely on.
			game.Host.MarshallingService.Invoke("Stingray.Module.WwisePreview", method, args);
		}

		private static List<string> Commands(GameProject game)
		{
			// Update commands are appended while the test sleeps, so the list is copied under the
			// lock rather than enumerated live.
			lock (game.Host.EngineService.EditorEngine.Commands)
				return game.Host.EngineService.EditorEngine.Commands.ToList();
		}

		private static int Updates(GameProject game)
		{
			return Commands(game).Count(command => command == Update);
		}

		/// <summary>
		/// Waits for more engine updates than now, or, with none expected, checks that none come.
		/// </summary>
		private static void AssertUpdates(GameProject game, bool expected)
		{
			// The first pause happens before the baseline count is taken.
			Thread.Sleep(100);
			int updates = Updates(game);
			// Polls at most 40 times, 50 ms apart, so about two seconds. With expected false the
			// loop runs the full time, which is how the absence of updates is checked.
			for (int tries = 0; tries < 40 && Updates(game) < updates + 2; tries++)
				Thread.Sleep(50);
			// For example, from a baseline of 10, true needs at least 12 update commands by now.
			Assert.Equal(expected, Updates(game) >= updates + 2);
		}

		private static void DeliverFinished(GameProject game, string bank_resource_name, string event_name)
		{
			// When event_name is null it is left out, which produces the malformed message whose
			// log entry the finished-message test expects.
			var message = new Dictionary<string, object> { { "type", "wwise_event_finished" }, { "bank_resource_name", bank_resource_name } };
			if (event_name != null)
				message["event_name"] = event_name;
			game.Host.EngineService.DeliverEngineMessage(message);
		}

		[Fact]
		public void TheSelectorLoadsABankThatStaysTheManagedAsset()
		{
			using var game = new GameProject();
			var bank = LoadBank(game);

			Assert.Equal("content/audio/Init", bank.Name);
			Assert.Equal(new[] { "Play_Music", "Stop_Music" }, bank.Events.Select(wwise_event => wwise_event.Name));
			Assert.DoesNotContain(bank.Events, wwise_event => wwise_event.IsPlaying);
			Assert.Same(bank, game.Host.AssetService.GetManagedAsset("content/audio/Init.wwise_bank_metadata").Value);
			// A metadata path with no file on disk gives None rather than a bank.
			Assert.True(game.Host.AssetService.GetManagedAsset("content/audio/Missing.wwise_bank_metadata").IsNone);
		}

		[Fact]
		public void TheDescriptorNamesTheBankShowsItsEventsAndStopsThemWhenEditingEnds()
		{
			using var game = new GameProject();
			var bank = LoadBank(game);
			var descriptor = game.Host.ObjectEditingService.GetDescriptor(bank.GetType());

			// The display name is the file name with its extension, while bank.Name is the
			// resource path without one.
			Assert.Equal("Init.wwise_bank_metadata", descriptor.GetDisplayName(bank));
			var explorer = (WwiseExplorerViewModel)descriptor.ObjectExplorerCreator(new ReadOnlyCollection<object>(new object[] { bank }));
			var page = explorer.CustomEditorDescriptor;
			// The page, its single controller file and its single CSS file must each exist on
			// disk.
			Assert.All(new[] { page.Page, page.ControllerFiles.Single(), page.CssFiles.Single() }, path => Assert.True(File.Exists(path)));
			// Assert.Same proves GetEvents hands back the bank's own list, so play state set on
			// the events is what the explorer sees.
			Assert.Same(bank.Events, explorer.GetEvents());

			Preview(game, "WwiseEnginePlayEvent", bank, bank.Events[0]);
			descriptor.EndEditing(bank);
			// Update commands are skipped when taking the last command, because they can still
			// arrive after the stop.
			Assert.Equal("LevelEditing:stop_all_wwise_events(LevelEditing.world)", Commands(game).Last(command => command != Update));
			Assert.False(bank.Events[0].IsPlaying);

			// Assert.Throws matches the exact type. A non-bank object makes the explorer creator
			// fail with InvalidCastException, and makes EndEditing throw Exception itself rather
			// than a subclass.
			Assert.Throws<InvalidCastException>(() => descriptor.ObjectExplorerCreator(new ReadOnlyCollection<object>(new object[] { "bank" })));
			Assert.Throws<Exception>(() => descriptor.EndEditing("bank"));
		}

		[Fact]
		public void PlayAndStopSendTheEventAndUpdateTheEngineWhileItPlays()
		{
			using var game = new GameProject();
			var bank = LoadBank(game);

			Preview(game, "WwiseEnginePlayEvent", bank, bank.Events[0]);
			// The play command is the first one recorded, ahead of any update. It names the bank
			// by its resource name and the event by its name.
			Assert.Equal("LevelEditing:play_wwise_event(LevelEditing.world, \"content/audio/Init\", \"Play_Music\")", Commands(game)[0]);
			Assert.True(bank.Events[0].IsPlaying);
			AssertUpdates(game, true);

			// Stopping an event that is not playing leaves the playing one updated.
			Preview(game, "WwiseEngineStopEvent", bank, bank.Events[1]);
			AssertUpdates(game, true);

			Preview(game, "WwiseEngineStopEvent", bank, bank.Events[0]);
			Assert.Contains("LevelEditing:stop_wwise_event(LevelEditing.world, \"content/audio/Init\", \"Play_Music\")", Commands(game));
			Assert.False(bank.Events[0].IsPlaying);
			AssertUpdates(game, false);

			// An event with an empty name is refused by the preview with a plain Exception.
			Assert.Throws<Exception>(() => Preview(game, "WwiseEnginePlayEvent", bank, new WwiseEvent { Name = "" }));
		}

		[Fact]
		public void FinishedMessagesStopTheirEventAndMalformedOrUnknownOnesAreLogged()
		{
			using var game = new GameProject();
			var bank = LoadBank(game);
			Preview(game, "WwiseEnginePlayEvent", bank, bank.Events[0]);
			Preview(game, "WwiseEnginePlayEvent", bank, bank.Events[1]);

			// Only the named event of the named bank stops; the other one keeps the updates
			// coming.
			DeliverFinished(game, "content/audio/Init", "Play_Music");
			Assert.False(bank.Events[0].IsPlaying);
			Assert.True(bank.Events[1].IsPlaying);
			AssertUpdates(game, true);

			// Neither a message without event_name nor one for an unknown bank changes any event;
			// each is logged once.
			DeliverFinished(game, "content/audio/Init", null);
			DeliverFinished(game, "content/audio/Other", "Play_Music");
			Assert.Equal(new[] { "Malformed Event Preview finished message.", "Unable to find bank asset content/audio/Other." },
				game.Host.LogService.Messages);
			Assert.True(bank.Events[1].IsPlaying);
		}

		[Fact]
		public void StopAllClearsEveryEventAndStopsTheUpdates()
		{
			using var game = new GameProject();
			var bank = LoadBank(game);
			Preview(game, "WwiseEnginePlayEvent", bank, bank.Events[0]);
			Preview(game, "WwiseEnginePlayEvent", bank, bank.Events[1]);

			// Stopping all events takes only the bank argument.
			Preview(game, "WwiseEngineStopAllEvents", bank);
			Assert.Contains("LevelEditing:stop_all_wwise_events(LevelEditing.world)", Commands(game));
			Assert.DoesNotContain(bank.Events, wwise_event => wwise_event.IsPlaying);
			AssertUpdates(game, false);
		}

		[Fact]
		public void ReloadFromJsonLoadsTheNewStateAndUndoRestoresTheOldOne()
		{
			using var game = new GameProject();
			var bank = LoadBank(game);
			// Set so the test can see Do clear the flag and Undo restore it.
			bank.NeedsSaving = true;
			// The JSON form holds Events as a list of member dictionaries. Renaming the second one
			// gives the new state that Do loads.
			var json = JsonUtils.ConvertToSanitizeJson(bank);
			((Dictionary<string, object>)((List<object>)json["Events"])[1])["Name"] = "Stop_All";

			var descriptor = game.Host.ObjectEditingService.GetDescriptor(bank.GetType());
			var command = (IUndoableCommand)descriptor.ReloadFromJsonCommandCreator.CreateReloadCommand(bank, json);
			// This matches CommandUtils.GetCommandDescription for the command name Reload, no
			// property, and an asset target named by its file name.
			Assert.Equal("Reload Init.wwise_bank_metadata", command.Description);

			command.Do();
			Assert.Equal(new[] { "Play_Music", "Stop_All" }, bank.Events.Select(wwise_event => wwise_event.Name));
			Assert.False(bank.NeedsSaving);

			command.Undo();
			Assert.Equal(new[] { "Play_Music", "Stop_Music" }, bank.Events.Select(wwise_event => wwise_event.Name));
			Assert.True(bank.NeedsSaving);
		}
	}
}
