/*
 * Sets up object editing for a Wwise bank. The constructor installs a factory that builds an
 * explorer view model from the edited objects, and a reload-from-JSON command creator bound to the
 * engine service. Display names come from the asset file name of the edited model context. Ending
 * an edit asks the shared preview to stop all events for the bank.
 */
using System;
using Stingray.Foundation.Application;
using Stingray.Foundation.Asset;
using Stingray.Foundation.Engine;
using Stingray.Foundation.ObjectEditing;
using Stingray.Foundation.Wwise;
using Stingray.Module.Wwise.ViewModels;

namespace Stingray.Module.Wwise
{
	class WwiseEditingDescriptor : ObjectEditingDescriptor
	{
		readonly WwisePreview _wwise_preview;

		public WwiseEditingDescriptor(EngineService engine_service, WwisePreview wwise_preview, DataLocatorService data_locator_service)
		{
			if(wwise_preview == null) throw new ArgumentNullException(nameof(wwise_preview));
			_wwise_preview = wwise_preview;
			ObjectExplorerCreator = edited_objects =>
			{
				// Only the first edited object is used. Anything other than a WwiseBank throws
				// instead of producing an explorer.
				var bank = edited_objects[0] as WwiseBank;
				if (bank == null) throw new InvalidCastException("edited_object");
				return new WwiseExplorerViewModel(data_locator_service, bank);
			};
			ReloadFromJsonCommandCreator = new WwiseReloadFromJsonChangesCommandCreator(engine_service);
		}

		public override string GetDisplayName(object edited_object)
		{
			return GetEditedModelContext(edited_object).To<IAsset>().FileDescriptor.Name;
		}

		public override void EndEditing(object edited_object)
		{
			var bank = edited_object as WwiseBank;
			if (bank == null) throw new Exception($"Edited object not a {nameof(WwiseBank)}");
			_wwise_preview.WwiseEngineStopAllEvents(bank);
		}
	}
}
