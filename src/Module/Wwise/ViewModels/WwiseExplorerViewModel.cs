/*
 * Shows a Wwise bank in the object explorer as a custom HTML editor. The constructor points the
 * explorer at a page, script and stylesheet in the wwise editor plugin folder and keeps the bank
 * so the page can ask for its events. The editing, selection and save callbacks have empty bodies,
 * so edits made through the explorer reach no code here.
 */
using Stingray.Foundation.Application;
using Stingray.Foundation.ObjectEditing;
using Stingray.Foundation.Wwise;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Stingray.Module.Wwise.ViewModels
{
    public class WwiseExplorerViewModel : IObjectExplorerViewModel
    {
        /// <summary>
        /// Public setter, but the constructor fills it with a descriptor that already lists the
        /// page, the controller script and the stylesheet.
        /// </summary>
        public CustomEditorDescriptor CustomEditorDescriptor { get; set; }
        public void OnEditedModelsSaved(ReadOnlyCollection<object> edited_models)
        {
        }
        public void PropertyEdited(ReadOnlyCollection<object> objects, ReadOnlyCollection<string> property_paths)
        {
        }
        public void EndEditing()
        {
        }
        /// <summary>
        /// Both layout flags return false: the explorer is placed neither below the property editor
        /// nor in a panel of its own.
        /// </summary>
        public bool BelowPropertyEditor
        {
            get { return false; }
        }
        public bool HasSeparatePanel
        {
            get { return false; }
        }

        public WwiseBank Bank { get; private set; }

        /// <summary>
        /// All three paths are joined with forward slashes. The page and script sit at the plugin
        /// root, while the stylesheet is taken from its css subfolder.
        /// </summary>
        public WwiseExplorerViewModel([NotNull] DataLocatorService locator_service,
            WwiseBank bank)
        {
            string plugin_path = locator_service.GetEditorPluginPath("wwise");
            CustomEditorDescriptor = new CustomEditorDescriptor(
                PathUtils.CombineWithForwardSlashes(plugin_path, "wwise-explorer.html"));
            CustomEditorDescriptor.ControllerFiles.Add(
                PathUtils.CombineWithForwardSlashes(plugin_path, "wwise-explorer.js"));
            CustomEditorDescriptor.CssFiles.Add(
                PathUtils.CombineWithForwardSlashes(plugin_path, "css", "wwise-explorer.css"));
            Bank = bank;
        }

        public void SelectItem(object item)
        {
        }

        /// <summary>
        /// Get the Wwise events for the Wwise bank object.
        /// </summary>
        public List<WwiseEvent> GetEvents()
        {
            return Bank.Events;
        }
    }
}
