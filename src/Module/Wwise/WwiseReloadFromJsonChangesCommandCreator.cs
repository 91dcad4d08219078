/*
 * Reloads an edited object from a JSON dictionary as an undoable command. The creator builds one
 * command per reload and passes the engine service through. Each command captures the object's
 * current state as sanitized JSON when it is constructed. Do loads the new JSON onto the object
 * and Undo loads the captured state back, with both adjusting NeedsSaving on objects that
 * implement ISavable.
 */
using JetBrains.Annotations;
using Stingray.Foundation.Application;
using Stingray.Foundation.Engine;
using Stingray.Foundation.ObjectEditing;
using Stingray.Json;
using Stingray.Undo;
using System.Collections.Generic;

namespace Stingray.Module.Wwise
{
    public class WwiseReloadFromJsonChangesCommandCreator : IReloadFromJsonCommandCreator
    {
        public WwiseReloadFromJsonChangesCommandCreator(EngineService engine_service)
        {
            _engine_service = engine_service;
        }

        public IReloadFromJsonCommand CreateReloadCommand(object object_edited, Dictionary<string, object> json_representation)
        {
            return new WwiseReloadFromJsonCommand(_engine_service, object_edited, json_representation);
        }

        [NotNull]
        private readonly EngineService _engine_service;
    }

    /// <summary>
    /// Responsible for reloading changes to an editable game object based on changes from a json representation.
    /// The properties are loaded directly onto the edited object, which is then marked as not needing saving.
    /// Undoing restores the original state and marks the object as needing saving.
    /// </summary>
    public class WwiseReloadFromJsonCommand : IReloadFromJsonCommand, IUndoableCommand
    {
        [NotNull]
        protected readonly object ObjectEdited;
        [NotNull]
        protected readonly Dictionary<string, object> OriginalState;
        [NotNull]
        protected readonly Dictionary<string, object> NewState;
        [NotNull]
        private readonly EngineService _engine_service;


        /// <summary>
        /// Returns the same dictionary passed to the constructor.
        /// </summary>
        public Dictionary<string, object> JsonRepresentation
        {
            get
            {
                return NewState;
            }
        }

        public string Name
        {
            get
            {
                return "Reload";
            }
        }

        public string Description
        {
            get
            {
                return CommandUtils.GetCommandDescription(Name, null, ObjectEdited);
            }
        }

        public WwiseReloadFromJsonCommand(EngineService engine_service, object object_edited, Dictionary<string, object> json_representation)
        {
            _engine_service = engine_service;
            ObjectEdited = object_edited;
            NewState = json_representation;
            // The snapshot is taken when the command is built, not when Do runs. Undo returns the
            // object to its state at construction, even if it changed before Do.
            OriginalState = JsonUtils.ConvertToSanitizeJson(object_edited);
        }

        public void Do()
        {
            JsonSerializer.Load(ObjectEdited, NewState);
            // Objects that are not ISavable are still loaded; only the save flag is skipped.
            var saveable = ObjectEdited as ISavable;
            if (saveable != null)
            {
                saveable.NeedsSaving = false;
            }
        }

        public void Undo()
        {
            // Undo loads the full snapshot back instead of reversing individual changes.
            JsonSerializer.Load(ObjectEdited, OriginalState);
            var saveable = ObjectEdited as ISavable;
            if (saveable != null)
            {
                saveable.NeedsSaving = true;
            }
        }
    }

}
