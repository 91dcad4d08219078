/*
 * Reads and rewrites a Wwise project (.wproj) file so that sound bank generation exports into the
 * game project. The .wproj location comes from the project's libraries.wwise settings. The export
 * target folder comes from the wwise.data_dir entry in the game's settings.ini.
 * ConfigureWwiseProject writes a fixed set of property values plus pre- and post-generate custom
 * commands. IsWwiseProjectConfigValid rebuilds the same strings from the same helpers and checks
 * them. Because both share the helpers, a change to a command string changes what is written and
 * what counts as valid together.
 */
using JetBrains.Annotations;
using Stingray.Foundation;
using Stingray.Foundation.Application;
using Stingray.Foundation.Project;
using Stingray.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Stingray.Module.Wwise
{
    class WwiseProjectEditingUtil
    {
        [NotNull]
        public static string GetGameProjectWwiseDir(string game_project_directory)
        {
            // The result of the ["wwise"] lookup is tested with Exists below, so a settings.ini
            // without a wwise section falls through to the default.
            ConfigValue wwise_settings = SJSON.Load(Path.Combine(game_project_directory, "settings.ini"))["wwise"];
            string wwise_relative_path = @"content\audio";
            if (wwise_settings.Exists)
            {
                ConfigValue wwise_dir = wwise_settings["data_dir"];
                if (wwise_dir.IsString)
                {
                    // Separators of both kinds are trimmed from both ends. A value such as
                    // "/content/sound/" therefore keeps no rooted leading slash, which would make
                    // the later Path.Combine discard the game path.
                    wwise_relative_path = PathUtils.GetWithSystemSlashes(wwise_dir.ToString()).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                else
                {
                    // Both failure branches only print a warning and keep the default, so callers
                    // always get a non-null relative path.
                    Console.WriteLine($"[WARNING] Failed to read wwise data directory in settings.ini, wwise data_dir object must be a string.\nUsing default {wwise_relative_path}.");
                }
            }
            else
            {
                Console.WriteLine($"[WARNING] Failed to read wwise data directory in settings.ini, wwise section must be a dictionary.\nUsing default {wwise_relative_path}.");
            }
            return wwise_relative_path;

        }

        public static string WwiseProjectDirectory([NotNull] Project game_project)
        {
            // Path.GetDirectoryName returns null when WwiseProjectFilepath returns null.
            return Path.GetDirectoryName(WwiseProjectFilepath(game_project));
        }

        public static string WwiseProjectFilepath(Project game_project)
        {
            var wwise_project_filename = game_project.GetProjectSettings("libraries", "wwise", "project_file").AsString();
            var wwise_project_root_folder = game_project.GetSettingFileSystemPath("", "libraries", "wwise", "root_folder");
            // Returns null when either the project file name or the root folder setting is
            // missing.
            if (wwise_project_filename == null || wwise_project_root_folder == null)
            {
                return null;
            }
            // FileInfo.FullName gives an absolute, normalized path: root "C:\audio" with file
            // "game.wproj" yields "C:\audio\game.wproj".
            return new FileInfo(Path.Combine(wwise_project_root_folder, wwise_project_filename)).FullName;
        }

        public static bool IsWwiseProjectConfigValid(LogService log_service, [NotNull] Project project)
        {
            XDocument doc = GetWwiseProjectDocument(WwiseProjectFilepath(project));
            if (doc == null)
            {
                return false;
            }
            // ToArray enumerates the XML query once, so every check below reads the same snapshot.
            var properties = GetWwiseProjectProperties(doc).ToArray();
            // Returns false at the first mismatch. The checks run in this order: the boolean
            // properties, then the pre-generate description and line, then the post-generate
            // description and line.
            foreach (var property_pair in ExpectedProjectProperties)
            {
                if (!CheckWwiseProjectProperty(properties, property_pair.Key, property_pair.Value))
                {
                    return false;
                }
            }
            IEnumerable<XElement> pre_cmd_description = GetXmlPropertyValueList(properties, "SoundBankPreGenerateCustomCmdDescription");
            // The first Value must be the global, platform-less entry, because
            // ConfigureExportCommand keeps that entry at the front.
            if (pre_cmd_description.IsNullOrEmpty() || pre_cmd_description.First().Value != WwiseExportStartCommandName)
            {
                return false;
            }
            IEnumerable<XElement> pre_cmd_lines = GetXmlPropertyValueList(properties, "SoundBankPreGenerateCustomCmdLines");
            if (pre_cmd_lines.IsNullOrEmpty() || pre_cmd_lines.First().Value != GetExportGlobalStartCommand(project))
            {
                return false;
            }
            IEnumerable<XElement> post_cmd_description = GetXmlPropertyValueList(properties, "SoundBankPostGenerateCustomCmdDescription");
            if (post_cmd_description.IsNullOrEmpty() || post_cmd_description.First().Value != WwiseExportStopCommandName)
            {
                return false;
            }
            IEnumerable<XElement> post_cmd_lines = GetXmlPropertyValueList(properties, "SoundBankPostGenerateCustomCmdLines");
            if (post_cmd_lines.IsNullOrEmpty() || post_cmd_lines.First().Value != GetExportGlobalStopCommand(project))
            {
                return false;
            }
            // After dropping the global stop command, every remaining post-generate line must
            // equal the bank export command. With a global entry plus two platform entries, two
            // lines are compared.
            var export_commands = post_cmd_lines.ToList();
            export_commands.RemoveAt(0);
            var export_command = GetBankExportCommand(project);
            foreach (var val in export_commands)
            {
                if (val.Value != export_command)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool ConfigureWwiseProject(Project project)
        {
            string wwise_project_filepath = WwiseProjectFilepath(project);
            XDocument doc = GetWwiseProjectDocument(wwise_project_filepath);
            if (doc == null)
            {
                Console.WriteLine($"[ERROR] Failed to load Wwise wproj document {wwise_project_filepath}. Wwise project configuration failed.");
                return false;
            }
            // A List is made because ConfigureExportCommand takes List<XElement>. Properties added
            // by SetWwiseProjectProperty go into the document, not into this list.
            var properties = GetWwiseProjectProperties(doc).ToList();
            foreach (var property_pair in ExpectedProjectProperties)
            {
                SetWwiseProjectProperty(doc, properties, property_pair.Key, property_pair.Value);
            }

            var export_step_variables = GetXmlPropertyValueList(properties, "SoundBankPostGenerateCustomCmdLines");
            if (export_step_variables.IsNullOrEmpty())
            {
                Console.WriteLine($"[ERROR] Failed to load bank export steps for Wwise wproj {wwise_project_filepath}. Wwise project configuration failed.");
                return false;
            }
            var export_command = GetBankExportCommand(project);
            // Only entries with a Platform attribute are overwritten. The platform-less global
            // entry is handled by ConfigureExportCommand below.
            foreach (var val in export_step_variables)
            {
                if (val.Attribute("Platform") != null)
                {
                    val.Value = export_command;
                }
            }
            // Each call either overwrites the first value or inserts a new first value, leaving
            // the global command at index 0 as the validation expects.
            ConfigureExportCommand(properties, "SoundBankPreGenerateCustomCmdDescription", WwiseExportStartCommandName);
            ConfigureExportCommand(properties, "SoundBankPreGenerateCustomCmdLines", GetExportGlobalStartCommand(project));
            ConfigureExportCommand(properties, "SoundBankPostGenerateCustomCmdDescription", WwiseExportStopCommandName);
            ConfigureExportCommand(properties, "SoundBankPostGenerateCustomCmdLines", GetExportGlobalStopCommand(project));
            try
            {
                // Saves over the original .wproj. On failure a message is printed and the method
                // returns false.
                doc.Save(wwise_project_filepath);
                Console.WriteLine($"[INFO] Updated Wwise Project settings for project: {wwise_project_filepath}.");
                return true;
            }
            catch (Exception)
            {
                Console.WriteLine($"[ERROR] Update Wwise Project {wwise_project_filepath} failed. Please make sure file is writable and then try again via File/Settings/Update Wwise Project Settings");
            }

            return false;

        }

        private static string GetExportPathRelativeToWwiseProject(Project project)
        {
            // Example: game path "$(WwiseProjectPath)\..\game" and data dir "content\audio"
            // combine into "$(WwiseProjectPath)\..\game\content\audio".
            string game_project_path = GetGamePathRelativeToWwisePath(project);
            string wwise_project_relative_path = GetGameProjectWwiseDir(project.SourceDirectory);
            return Path.Combine(game_project_path, wwise_project_relative_path);
        }

        private static string GetBankExportCommand(Project project)
        {
            string game_project_path = GetGamePathRelativeToWwisePath(project);
            string wwise_project_relative_path = GetGameProjectWwiseDir(project.SourceDirectory);
            // The $(...) tokens stay literal for Wwise to expand. Only the game path and data dir
            // are filled in here. The two lines run CopyStreamedFiles and then wwise_exporter with
            // the platform, the bank path, the game path, the data dir and the bank list file.
            return
    $@"""$(WwiseExePath)\CopyStreamedFiles.exe"" -info ""$(InfoFilePath)"" -outputpath ""$(SoundBankPath)"" -banks ""$(SoundBankList)"" -languages ""$(LanguageList)""
""$(WwiseExePath)\..\..\..\..\..\tools\wwise_exporter.exe"" $(Platform) ""$(SoundBankPath)"" ""{game_project_path}"" ""{wwise_project_relative_path}"" ""$(SoundBankListAsTextFile)""";
        }

        private static string GetExportGlobalStartCommand(Project project)
        {
            string temp_path = GetExportPathRelativeToWwiseProject(project);

            // The trailing backslash in the quoted path makes the existence test apply to a
            // folder. The command creates the export folder if needed, changes into it with /d so
            // a drive change works, and writes the marker file wwise_exporter_temp.txt.
            return $"cmd /c (if not exist \"{temp_path}\\\" mkdir \"{temp_path}\") & cd /d {temp_path} && echo .>wwise_exporter_temp.txt";
        }

        private static string GetExportGlobalStopCommand(Project project)
        {
            string temp_path = GetExportPathRelativeToWwiseProject(project);

            // Deletes the marker file that the start command created in the same folder.
            return $"cmd /c cd /d {temp_path} && del wwise_exporter_temp.txt";
        }

        /// <summary>
        /// Finds the property whose first attribute equals step_name. If its first Value has no
        /// Platform attribute, that global entry is overwritten. Otherwise a new global Value is
        /// inserted ahead of the platform entries.
        /// </summary>
        static void ConfigureExportCommand(List<XElement> properties, string step_name, string value)
        {
            XElement element = properties.GetSingle(delegate (XElement property_element)
            {
                return property_element.FirstAttribute.Value == step_name;
            }).GetSubElement("ValueList");
            XElement platformValueElement = element.GetSubElements("Value").First();
            if (platformValueElement.Attribute("Platform") == null)
            {
                platformValueElement.Value = value;
            }
            else
            {
                element.AddFirst(new XElement("Value", value));
            }
        }

        private static string GetGamePathRelativeToWwisePath(Project project)
        {
            var game_project_path = project.SourceDirectory;
            var path_to_project = PathUtils.MakeRelative(Path.GetDirectoryName(WwiseProjectFilepath(project)), game_project_path);
            // When MakeRelative hands back the absolute path unchanged, the path is used as is.
            // Otherwise it is anchored to the Wwise project folder through the $(WwiseProjectPath)
            // token.
            if (path_to_project != game_project_path)
            {
                path_to_project = Path.Combine("$(WwiseProjectPath)", path_to_project);
            }
            return path_to_project;
        }

        [CanBeNull]
        private static XDocument GetWwiseProjectDocument(string file_path)
        {
            try
            {
                // Any load exception, including a null path from WwiseProjectFilepath, is printed
                // and turned into a null return.
                return XDocument.Load(file_path);
            }
            catch (Exception)
            {
                Console.WriteLine($"[ERROR] Could not open Wwise project file at {file_path}.");
            }
            return null;
        }

        [NotNull]
        private static IEnumerable<XElement> GetWwiseProjectProperties(XDocument doc)
        {
            // Walks WwiseDocument, ProjectInfo, Project and PropertyList down to the Property
            // elements. A null result yields an empty list, so the callers' loops simply do
            // nothing.
            var property_list = doc.Element("WwiseDocument").GetSubElement("ProjectInfo").GetSubElement("Project").GetSubElement("PropertyList").GetSubElements("Property");
            if (property_list == null)
            {
                Console.WriteLine($"[ERROR] Failed to load Wwise wproj file project properties. Wwise project configuration failed.");
                return new List<XElement>();
            }
            return property_list;
        }

        /// <summary>
        /// The match is exact and case-sensitive, so "true" fails where "True" is expected. A
        /// missing property or a missing Value attribute also gives false.
        /// </summary>
        static bool CheckWwiseProjectProperty(IEnumerable<XElement> property_list, string property_name, string value)
        {
            var property = property_list.GetSingleOrDefault(p => p.Attribute("Name").Value == property_name);
            if (property == null)
            {
                return false;
            }
            XAttribute attribute = property.Attribute("Value");
            if (attribute == null)
            {
                return false;
            }
            if (attribute.Value != value)
            {
                return false;
            }
            return true;
        }

        static void SetWwiseProjectProperty(XDocument doc, IEnumerable<XElement> property_list, string property_name, string value)
        {
            var property = property_list.GetSingleOrDefault(p => p.Attribute("Name").Value == property_name);
            if (property == null)
            {
                // create property
                XElement element = new XElement("Property");
                element.SetAttributeValue("Name", property_name);
                // New properties are typed "bool", which fits every entry of
                // ExpectedProjectProperties.
                element.SetAttributeValue("Type", "bool");
                element.SetAttributeValue("Value", value);
                var property_list_element = doc.Element("WwiseDocument").GetSubElement("ProjectInfo").GetSubElement("Project").GetSubElement("PropertyList");
                if (property_list_element != null)
                {
                    property_list_element.Add(element);
                }
                else
                {
                    // Creating a property without a PropertyList throws, and ConfigureWwiseProject
                    // does not catch it.
                    throw new Exception(@"WwiseModule XML doc parse error");
                }
            }
            else
            {
                // edit property
                XAttribute attribute = property.Attribute("Value");
                if (attribute == null)
                {
                    // This only prints an error and returns. Configuration goes on and the
                    // document is still saved.
                    Console.WriteLine($"[ERROR] Property {property_name} has no Value attribute. Wwise project configuration failed.");
                    return;
                }
                attribute.Value = value;
            }
        }

        [CanBeNull]
        private static IEnumerable<XElement> GetXmlPropertyValueList(IEnumerable<XElement> properties, string name)
        {
            return properties.GetSingle(delegate (XElement element)
            {
                return element.FirstAttribute.Value == name;
            }).GetSubElement("ValueList").GetSubElements("Value");
        }

        /// <summary>
        /// Values are written and compared as these exact strings, with "True" and "False"
        /// capitalized as shown.
        /// </summary>
        [NotNull]
        static readonly Dictionary<string, string> ExpectedProjectProperties = new Dictionary<string, string>()
                    {
                        { "GenerateMainSoundBank", "True" },
                        { "GenerateMultipleBanks", "True" },
                        { "GenerateSoundBankJSON", "False" },
                        { "GenerateSoundBankXML", "True" },
                        { "SoundBankGenerateDefinitionFile", "True" },
                        { "SoundBankGenerateEstimatedDuration", "True" },
                        { "SoundBankGenerateMaxAttenuationInfo", "True" }
                    };
        /// <summary>
        /// These names are written as the first Value of the pre- and post-generate description
        /// properties and are checked against it during validation.
        /// </summary>
        static readonly string WwiseExportStartCommandName = "Engine Export Start";
        static readonly string WwiseExportStopCommandName = "Engine Export Stop";
    }
}
