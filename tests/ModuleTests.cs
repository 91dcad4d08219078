using System.IO;
using System.Linq;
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

			Assert.Equal(new[] { "Window/Wwise Audio", "File/New Wwise Project", "File/Settings/Update Wwise Project Settings" },
				game.Host.HostService.MenuActions.Select(menu_action => menu_action.Path));
			Assert.Equal(new[] { "wwise_event", "wwise_parameter", "wwise_aux_bus", "wwise_trigger", "wwise_state_group",
				"wwise_switch_group", "wwise_state", "wwise_switch_state" }, game.Host.ElementService.Providers.Keys);
			Assert.Equal("WwiseEditingDescriptor", game.Host.ObjectEditingService.GetDescriptor(typeof(WwiseBank)).GetType().Name);
			Assert.Same(game.Module, game.Host.MarshallingService.GetInstance("Stingray.Module.Wwise"));
			Assert.Equal("WwisePreview", game.Host.MarshallingService.GetInstance("Stingray.Module.WwisePreview").GetType().Name);
			Assert.True(Directory.Exists(Path.Combine(game.Folder, "content", "audio")));

			game.Write("content/audio/Init.wwise_bank_metadata", "events = { Play_Music = {} }");
			Assert.IsType<WwiseBank>(game.Host.AssetService.GetManagedAsset("content/audio/Init.wwise_bank_metadata").Value);
			game.Host.AssetService.OpenAsset("content/audio/Init.wwise_bank_metadata");
			Assert.Single(game.Host.HostService.Dialogs);
		}
	}
}
