using System;
using System.IO;
using Stingray.Foundation.Host;
using Stingray.Module.Wwise;
using Xunit;

// The tool launcher, the tools folder and the file monitoring are the host's own, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Stingray.Module.Wwise.Tests
{
	/// <summary>
	/// A game-project folder "demo" made for a test, the host editor's stand-in on it, and the Wwise module that the
	/// host constructed with its services.
	/// </summary>
	sealed class GameProject : IDisposable
	{
		public const string WwiseEnabled = "wwise = { enabled = true data_dir = \"content/audio\" }\r\n";

		public GameProject(string settings_ini = WwiseEnabled, string answers = "", string core_parent_directory = null)
		{
			Folder = Path.Combine(Path.GetTempPath(), "wwise-tests", Guid.NewGuid().ToString("N"), "demo");
			Directory.CreateDirectory(Folder);
			File.WriteAllText(Path.Combine(Folder, "settings.ini"), settings_ini);
			Host = new StandInHost(Folder, new StringReader(answers), core_parent_directory);
			Module = Host.Construct<WwiseModule>();
		}

		/// <summary>
		/// A game project on which File/New Wwise Project has made demo_wwise/demo_wwise.wproj beside it.
		/// </summary>
		public static GameProject WithWwiseProject(string answers = "")
		{
			var game = new GameProject("boot_script = \"boot\"\r\n", "ok\n" + answers);
			game.Host.HostService.RunMenuItem("File/New Wwise Project");
			return game;
		}

		public string Folder { get; }

		public string WprojPath => Path.Combine(Folder + "_wwise", "demo_wwise.wproj");

		public StandInHost Host { get; }

		public WwiseModule Module { get; }

		public string Write(string path, string text)
		{
			string full_path = Path.Combine(Folder, path);
			Directory.CreateDirectory(Path.GetDirectoryName(full_path));
			File.WriteAllText(full_path, text);
			return full_path;
		}

		public void Dispose()
		{
			Module.Dispose();
			Directory.Delete(Path.GetDirectoryName(Folder), true);
		}
	}
}
