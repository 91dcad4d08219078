// Stand-in for the host editor: its property editor and undoable commands.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Stingray.Foundation.Asset;

namespace Stingray.Foundation.ObjectEditing
{
	public class ObjectEditingConfiguration
	{
		public ObjectEditingConfiguration(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public Dictionary<Type, ObjectEditingDescriptor> ObjectDescriptors { get; set; }
	}

	public class ObjectEditingService
	{
		public void RegisterPropertyConfiguration(ObjectEditingConfiguration configuration)
		{
			_configurations.Add(configuration);
		}

		/// <summary>
		/// The descriptor registered for objects of that type, or null.
		/// </summary>
		public ObjectEditingDescriptor GetDescriptor(Type type)
		{
			return _configurations.SelectMany(configuration => configuration.ObjectDescriptors)
				.Where(pair => pair.Key.IsAssignableFrom(type))
				.Select(pair => pair.Value)
				.FirstOrDefault();
		}

		private readonly List<ObjectEditingConfiguration> _configurations = new List<ObjectEditingConfiguration>();
	}

	/// <summary>
	/// The model behind an edited object.
	/// </summary>
	public class EditedModelContext
	{
		public EditedModelContext(object model)
		{
			_model = model;
		}

		public T To<T>()
		{
			return (T)_model;
		}

		private readonly object _model;
	}

	/// <summary>
	/// How the property editor edits objects of one type.
	/// </summary>
	public abstract class ObjectEditingDescriptor
	{
		public Func<ReadOnlyCollection<object>, IObjectExplorerViewModel> ObjectExplorerCreator { get; set; }

		public IReloadFromJsonCommandCreator ReloadFromJsonCommandCreator { get; set; }

		public abstract string GetDisplayName(object edited_object);

		public abstract void EndEditing(object edited_object);

		public EditedModelContext GetEditedModelContext(object edited_object)
		{
			return new EditedModelContext(edited_object);
		}
	}

	/// <summary>
	/// A page that the property editor shows, with its scripts and stylesheets.
	/// </summary>
	public class CustomEditorDescriptor
	{
		public CustomEditorDescriptor(string page)
		{
			Page = page;
		}

		public string Page { get; }

		public List<string> ControllerFiles { get; } = new List<string>();

		public List<string> CssFiles { get; } = new List<string>();
	}

	public interface IObjectExplorerViewModel
	{
		CustomEditorDescriptor CustomEditorDescriptor { get; set; }
		bool BelowPropertyEditor { get; }
		bool HasSeparatePanel { get; }
		void OnEditedModelsSaved(ReadOnlyCollection<object> edited_models);
		void PropertyEdited(ReadOnlyCollection<object> objects, ReadOnlyCollection<string> property_paths);
		void SelectItem(object item);
		void EndEditing();
	}

	public interface IReloadFromJsonCommand
	{
		Dictionary<string, object> JsonRepresentation { get; }
	}

	public interface IReloadFromJsonCommandCreator
	{
		IReloadFromJsonCommand CreateReloadCommand(object object_edited, Dictionary<string, object> json_representation);
	}
}

namespace Stingray.Undo
{
	public interface IUndoableCommand
	{
		string Name { get; }
		string Description { get; }
		void Do();
		void Undo();
	}

	public static class CommandUtils
	{
		/// <summary>
		/// Names the command, the property if any, and the object: an asset by its file name.
		/// </summary>
		public static string GetCommandDescription(string command_name, string property_name, object target)
		{
			string target_name = target is IAsset asset ? asset.FileDescriptor.Name : target?.ToString();
			return string.Join(" ", new[] { command_name, property_name, target_name }.Where(part => !string.IsNullOrEmpty(part)));
		}
	}
}
