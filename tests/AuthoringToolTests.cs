/*
 * Checks that the Wwise module starts the external authoring tool on the game's .wproj. It starts
 * from the Window/Wwise Audio menu item, and from opening a bank asset once the user answers yes.
 * The tool process is looked up in ToolLauncher.RunningTools by its executable path, so a reused
 * process shows up as the same object.
 */
using System.Diagnostics;
using System.IO;
using Stingray.Foundation.Application;
using Xunit;

namespace Stingray.Module.Wwise.Tests
{
	public class AuthoringToolTests
	{
		/// <summary>
		/// This path is the key under which ToolLauncher.RunningTools is searched for the tool's
		/// process.
		/// </summary>
		private static string ToolPath =>
			Path.Combine(Path.GetDirectoryName(ToolChainConfiguration.ToolsDirectory), "tools_external", "wwise", "x64", "Release", "bin", "Wwise");

		private static Process RunningTool()
		{
			return ToolLauncher.RunningTools.TryGetValue(ToolPath, out var process) && !process.HasExited ? process : null;
		}

		[Fact]
		public void WindowWwiseAudioStartsTheToolOnTheWprojOnceAndDisposeStopsIt()
		{
			var game = GameProject.WithWwiseProject();
			game.Module.Load(game.Host.ProjectService);

			game.Host.HostService.RunMenuItem("Window/Wwise Audio");
			var tool = RunningTool();
			Assert.Equal("\"" + game.WprojPath + "\"", tool.StartInfo.Arguments);
			game.Host.HostService.RunMenuItem("Window/Wwise Audio");
			Assert.Same(tool, RunningTool());

			game.Dispose();
			Assert.True(tool.HasExited);
		}

		[Fact]
		public void OpeningABankAsksAndStartsTheToolOnYesOnly()
		{
			// WithWwiseProject queues ok ahead of these answers for its creation message, which
			// becomes Dialogs[0]. The first bank opening gets no and the second gets yes.
			using var game = GameProject.WithWwiseProject("no\nyes\n");
			game.Module.Load(game.Host.ProjectService);
			game.Write("content/audio/Init.wwise_bank_metadata", "events = {}");

			game.Host.AssetService.OpenAsset("content/audio/Init.wwise_bank_metadata");
			Assert.Equal("Wwise Assets must be modified in the Wwise Authoring Tool. Open the Wwise Project in the tool?",
				game.Host.HostService.Dialogs[1]);
			Assert.Null(RunningTool());

			game.Host.AssetService.OpenAsset("content/audio/Init.wwise_bank_metadata");
			Assert.Equal("\"" + game.WprojPath + "\"", RunningTool().StartInfo.Arguments);

			game.Host.AssetService.OpenAsset("content/audio/Missing.wwise_bank_metadata");
			Assert.Equal(3, game.Host.HostService.Dialogs.Count);
		}
	}
}
