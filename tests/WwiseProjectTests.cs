/*
 * Checks File/New Wwise Project, which copies a template .wproj beside the game folder and
 * configures it. It also checks the settings update that rewrites the .wproj from the menu and
 * from UpdateWwiseProjectSettings, the repair done on Load, and the null-tolerant XML lookup
 * helpers. The tests read the .wproj as XML and find each setting as the single Property element
 * with that Name attribute. SetJsonFlag turns GenerateSoundBankJSON on, so a rewrite or repair can
 * be seen turning it back off.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Stingray.Foundation.Host;
using Stingray.Foundation.Project;
using Stingray.Json;
using Xunit;

namespace Stingray.Module.Wwise.Tests
{
	public class WwiseProjectTests
	{
		private const string NewWwiseProject = "File/New Wwise Project";
		private const string UpdateSettings = "File/Settings/Update Wwise Project Settings";

		private static XElement Property(GameProject game, string name)
		{
			// Single throws when the property is missing or repeated, so every lookup also checks
			// that there is exactly one.
			return XDocument.Load(game.WprojPath).Descendants("Property").Single(property => (string)property.Attribute("Name") == name);
		}

		private static void SetJsonFlag(GameProject game)
		{
			var document = XDocument.Load(game.WprojPath);
			document.Descendants("Property").Single(property => (string)property.Attribute("Name") == "GenerateSoundBankJSON").SetAttributeValue("Value", "True");
			document.Save(game.WprojPath);
		}

		[Fact]
		public void NewWwiseProjectCopiesTheTemplateBesideTheGameAndConfiguresIt()
		{
			using var game = GameProject.WithWwiseProject();

			Assert.Equal("Wwise Project successfully created.", game.Host.HostService.Dialogs.Single());
			Assert.Equal("False", (string)Property(game, "GenerateSoundBankJSON").Attribute("Value"));
			Assert.Equal("True", (string)Property(game, "SoundBankGenerateMaxAttenuationInfo").Attribute("Value"));
			Assert.Equal("Engine Export Start", Property(game, "SoundBankPreGenerateCustomCmdDescription").Value);
			// The pre-generate step writes wwise_exporter_temp.txt. The first post-generate line
			// deletes it from the game's data folder, reached through $(WwiseProjectPath)/../demo.
			// The second runs the exporter with the platform, bank path, game folder and data
			// folder.
			Assert.Contains("echo .>wwise_exporter_temp.txt", Property(game, "SoundBankPreGenerateCustomCmdLines").Value);
			var post_lines = Property(game, "SoundBankPostGenerateCustomCmdLines").Descendants("Value").ToList();
			Assert.Equal("cmd /c cd /d $(WwiseProjectPath)/../demo/content/audio && del wwise_exporter_temp.txt", post_lines[0].Value);
			Assert.Contains("wwise_exporter.exe\" $(Platform) \"$(SoundBankPath)\" \"$(WwiseProjectPath)/../demo\" \"content/audio\"", post_lines[1].Value);

			// settings.ini gains the wwise section enabling Wwise with data_dir content/audio;
			// WithWwiseProject started it with a boot_script line only.
			var wwise = SJSON.Load(Path.Combine(game.Folder, "settings.ini"))["wwise"];
			Assert.True(wwise["enabled"].ToBool());
			Assert.Equal("content/audio", wwise["data_dir"].AsString());
			// A new Project reads the settings back from disk. root_folder is resolved against the
			// game folder with an empty base folder, and joining project_file to it must give the
			// .wproj path.
			var project = new Project(game.Folder);
			Assert.Equal(game.WprojPath, Path.Combine(project.GetSettingFileSystemPath("", "libraries", "wwise", "root_folder"),
				project.GetProjectSettings("libraries", "wwise", "project_file").AsString()));
		}

		[Fact]
		public void NewWwiseProjectRefusesAnExistingProjectWwiseSettingsOrNoGameProject()
		{
			using var game = GameProject.WithWwiseProject();
			// A second run finds demo_wwise already present beside the game.
			game.Host.HostService.RunMenuItem(NewWwiseProject);
			Assert.Equal("No Wwise Project created because it already exists.", game.Host.HostService.Dialogs.Last());

			// settings.ini already has a wwise section. The queued ok answers the refusal message,
			// and no _wwise folder is made.
			using var configured = new GameProject(GameProject.WwiseEnabled, "ok\n");
			configured.Host.HostService.RunMenuItem(NewWwiseProject);
			Assert.Equal("No Wwise Project created because settings.ini has Wwise config.", configured.Host.HostService.Dialogs.Single());
			Assert.False(Directory.Exists(configured.Folder + "_wwise"));

			var no_project = new StandInHost(null, new StringReader("ok\n"));
			no_project.Construct<WwiseModule>();
			no_project.HostService.RunMenuItem(NewWwiseProject);
			Assert.Equal("No Wwise Project created because no Game Project is loaded.", no_project.HostService.Dialogs.Single());
		}

		[Fact]
		public void UpdateWwiseProjectSettingsRewritesTheWprojThroughTheMenuAndThePublicCall()
		{
			using var game = GameProject.WithWwiseProject();
			SetJsonFlag(game);
			game.Host.HostService.RunMenuItem(UpdateSettings);
			Assert.Equal("Wwise Project settings updated.", game.Host.HostService.Dialogs.Last());
			Assert.Equal("False", (string)Property(game, "GenerateSoundBankJSON").Attribute("Value"));

			SetJsonFlag(game);
			// The public call rewrites the same flag and reports success as true.
			Assert.True(game.Module.UpdateWwiseProjectSettings());
			Assert.Equal("False", (string)Property(game, "GenerateSoundBankJSON").Attribute("Value"));

			// With the .wproj deleted, the menu shows the failure dialog and the public call
			// returns false instead of throwing.
			File.Delete(game.WprojPath);
			game.Host.HostService.RunMenuItem(UpdateSettings);
			Assert.Equal("Failed to update Wwise Project settings. See log for details.", game.Host.HostService.Dialogs.Last());
			Assert.False(game.Module.UpdateWwiseProjectSettings());
		}

		[Fact]
		public void LoadRepairsAnOutOfDateWproj()
		{
			using var game = GameProject.WithWwiseProject();
			SetJsonFlag(game);

			// A second host on the same folder loads it again. Its Load logs exactly one
			// out-of-date message and rewrites the flag on disk.
			var host = new StandInHost(game.Folder, new StringReader(""));
			host.Construct<WwiseModule>().Load(host.ProjectService);

			Assert.StartsWith("Wwise Audio Project settings are out-of-date.", host.LogService.Messages.Single());
			Assert.Equal("False", (string)Property(game, "GenerateSoundBankJSON").Attribute("Value"));
		}

		[Fact]
		public void ElementLookupsChainThroughMissingNodesButThrowOnAmbiguousOrRequiredOnes()
		{
			XElement missing = null;
			// These helpers are extension methods that return null for a null element, so a chain
			// starting from a missing node ends in null instead of throwing.
			Assert.Null(missing.GetSubElement("ProjectInfo").GetSubElements("Property").GetSingle(property => true));
			Assert.Null(missing.GetValue());

			var list = XElement.Parse("<PropertyList><Property Name='A'/><Property Name='A'/></PropertyList>");
			// GetSingleOrDefault gives null when nothing matches but throws on two matches.
			// GetSingle throws when nothing matches, and TryElement throws NullReferenceException
			// when the child is absent.
			Assert.Null(list.GetSubElements("Property").GetSingleOrDefault(property => (string)property.Attribute("Name") == "B"));
			Assert.Throws<InvalidOperationException>(() => list.GetSubElements("Property").GetSingleOrDefault(property => true));
			Assert.Throws<InvalidOperationException>(() => list.GetSubElements("Property").GetSingle(property => (string)property.Attribute("Name") == "B"));
			Assert.Throws<NullReferenceException>(() => list.TryElement("ValueList"));
		}
	}
}
