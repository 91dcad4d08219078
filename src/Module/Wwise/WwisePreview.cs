/*
 * Previews Wwise events by sending LevelEditing command strings to the editor engines and counting
 * how many events are playing. While the count is above zero, a timer fires every 50 ms and posts
 * an update_wwise call through the dispatcher. The count goes down on an explicit stop, on a
 * stop-all, or when the engine reports a wwise_event_finished message. That last path works only
 * after HandleProjectChanged has subscribed the handler. The instance registers itself with the
 * marshalling service when it is built, under the identifier on the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using Stingray.Foundation;
using Stingray.Foundation.Application;
using Stingray.Foundation.Asset;
using Stingray.Foundation.Connection;
using Stingray.Foundation.Engine;
using Stingray.Foundation.Wwise;
using Stingray.Json;
using Stingray.Options;
using Stingray.ViewModel;
using Stingray.ViewModel.Attributes;

namespace Stingray.Module.Wwise
{
    [RemoteIdentifier("Stingray.Module.WwisePreview")]
    class WwisePreview : ObservableObject, IDisposable
    {
        /// <summary>
        /// Tick interval for the refresh timer: at 50 ms the engine gets about 20 update_wwise
        /// calls a second while anything is playing.
        /// </summary>
        private const int WWISE_TIMER_PERIOD_MS = 50;

        public WwisePreview(
            [NotNull] AssetService asset_service,
            [NotNull] EngineService engine_service,
            [NotNull] LogService log_service,
            [NotNull] IDispatcher stingray_dispatcher,
            [NotNull] MarshallingService marshalling_service)
        {
            _asset_service = asset_service;
            _engine_service = engine_service;
            _log_service = log_service;
            _stingray_dispatcher = stingray_dispatcher;
            _num_playing_events = 0;
            marshalling_service.RegisterInstance(this);
            // The timer is created stopped, with both due time and period set to Infinite. Only
            // EnableWwiseEngineUpdate starts it.
            _viewport_refresh_timer = new Timer(WwiseEngineUpdate, this, Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            _viewport_refresh_timer.Dispose();
            // The handler field stays null until HandleProjectChanged has run at least once.
            _engine_service.RemoveEditorEngineMessageHandler(_event_finished_handler);
        }

        /// <summary>
        /// This must run before any event plays. Without it no "wwise_event_finished" messages
        /// arrive, so the count only drops through explicit stops. The previous project's handler is
        /// removed first, so each message is handled once.
        /// </summary>
        public void HandleProjectChanged()
        {
            _engine_service.RemoveEditorEngineMessageHandler(_event_finished_handler);
            _event_finished_handler = _engine_service.AddEditorEngineMessageHandler("wwise_event_finished", HandleEventFinished);
        }

        public void WwiseEngineStopEvent(WwiseBank bank, WwiseEvent @event)
        {
            // The guard keeps the counter from going below zero when a stop comes in after the
            // event already finished or after a stop-all, and from counting an event that is not
            // playing.
            if (_num_playing_events > 0 && @event.IsPlaying)
            {
                string bank_resource_name = bank.Name;
                string event_name = @event.Name;
                VerifyEventPreviewNames(bank_resource_name, event_name);
                // Both names go through ToSyntax before filling the {0} and {1} slots of the
                // engine command.
                _engine_service.SendToEditors("LevelEditing:stop_wwise_event(LevelEditing.world, {0}, {1})",
                    bank_resource_name.ToSyntax(),
                    event_name.ToSyntax());
                @event.IsPlaying = false;
                _num_playing_events--;
            }
            // This runs even when nothing was stopped, so a stray stop with nothing counted also
            // halts the refresh timer.
            if (_num_playing_events == 0)
            {
                DisableWwiseEngineUpdate();
            }
        }

        public void WwiseEnginePlayEvent(WwiseBank bank, WwiseEvent @event)
        {
            string bank_resource_name = bank.Name;
            string event_name = @event.Name;
            VerifyEventPreviewNames(bank_resource_name, event_name);
            _engine_service.SendToEditors("LevelEditing:play_wwise_event(LevelEditing.world, {0}, {1})",
                    bank_resource_name.ToSyntax(),
                    event_name.ToSyntax());
            // The flag is set before counting, so IsWwiseEngineEventPlaying reports true at once.
            @event.IsPlaying = true;
            
            // The timer starts only when the count goes from 0 to 1. Playing two events calls
            // EnableWwiseEngineUpdate once and leaves the count at 2.
            if (_num_playing_events == 0)
            {
                EnableWwiseEngineUpdate();
            }
            _num_playing_events++;
        }

        public bool IsWwiseEngineEventPlaying(WwiseEvent @event)
        {
            return @event.IsPlaying;
        }

        public void WwiseEngineStopAllEvents(WwiseBank bank)
        {
            // The stop command goes out only when an editor engine exists, but the flags, the
            // counter and the timer are reset either way.
            if (_engine_service.EditorEngine != null)
            {
                _engine_service.SendToEditors("LevelEditing:stop_all_wwise_events(LevelEditing.world)");
            }
            // Flags are cleared only on this bank's events, while the counter is set to zero
            // outright.
            foreach (var event_played in bank.Events)
            {
                event_played.IsPlaying = false;
            }
            _num_playing_events = 0;
            DisableWwiseEngineUpdate();
        }

        public void WwiseEngineUnloadBank(WwiseBank bank)
        {
            string bank_resource_name = bank.Name;
            VerifyEventPreviewBankName(bank_resource_name);
        }

        private void DisableWwiseEngineUpdate()
        {
            _viewport_refresh_timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void EnableWwiseEngineUpdate()
        {
            // A due time of 0 runs the first update right away, then one every
            // WWISE_TIMER_PERIOD_MS.
            _viewport_refresh_timer.Change(0, WWISE_TIMER_PERIOD_MS);
        }

        [NotOnMainThread]
        private void WwiseEngineUpdate(object state)
        {
            // The timer callback runs off the main thread, so reading the counter and messaging
            // the engine both happen inside the dispatcher call.
            _stingray_dispatcher.Invoke(() =>
            {
                if (_num_playing_events > 0)
                {
                    _engine_service.SendToEditors("LevelEditing:update_wwise(LevelEditing.world)");
                }
                else
                {
                    // A tick can arrive after the count has reached zero, for example one already
                    // queued when the last stop ran. It logs a warning and stops the timer.
                    _log_service.AddMessage(LogMessageType.Warning, "WwisePreview received call to UpdateWwiseEngine with no active events! Disabling Wwise engine update");
                    DisableWwiseEngineUpdate();
                }
            }, true);
        }

        /// <summary>
        /// Throws on a null or empty name. The play, stop and unload paths all run this check
        /// before doing anything else.
        /// </summary>
        private void VerifyEventPreviewBankName(string bank_resource_name)
        {
            if (bank_resource_name.IsNullOrEmpty())
            {
                throw new Exception("WwiseModule UnloadBank failed. Null bank_resource_name.");
            }
        }

        private void VerifyEventPreviewNames(string bank_resource_name, string event_name)
        {
            VerifyEventPreviewBankName(bank_resource_name);
            if (event_name.IsNullOrEmpty())
            {
                throw new Exception("WwiseModule UnloadBank failed. Null event_name.");
            }
        }

        /// <summary>
        /// Resolves the reported bank name to a managed asset by adding the metadata extension:
        /// "ui" becomes "ui.wwise_bank_metadata". Each lookup failure logs an error and returns
        /// without touching the count.
        /// </summary>
        private void HandleEventFinished(IEngine engine, Dictionary<string, object> message)
        {
            try
            {
                Option<string> bank_resource_name_opt = message.TryParseString("bank_resource_name");
                Option<string> event_name_opt = message.TryParseString("event_name");
                if (bank_resource_name_opt.IsNone || event_name_opt.IsNone)
                {
                    _log_service.AddMessage(LogMessageType.Error, "Malformed Event Preview finished message.");
                    return;
                }

                Option<IAsset> asset_opt = _asset_service.GetManagedAsset(bank_resource_name_opt.Value + ".wwise_bank_metadata");
                if (asset_opt.IsNone)
                {
                    _log_service.AddMessage(LogMessageType.Error, "Unable to find bank asset {0}.", bank_resource_name_opt.Value);
                    return;
                }

                WwiseBank bank = asset_opt.Value as WwiseBank;
                if (bank == null)
                {
                    _log_service.AddMessage(LogMessageType.Error, "Asset is not a WwiseBank {0}.", bank_resource_name_opt.Value);
                    return;
                }

                // Single throws when no event, or more than one, matches. The catch below turns
                // that into a logged error.
                WwiseEvent @event = bank.Events.Single(e => e.Name == event_name_opt);
                // Only an event still flagged as playing lowers the count. A finish that arrives
                // after an explicit stop or a stop-all leaves the count as it is.
                if (@event.IsPlaying)
                {
                    _num_playing_events--;
                    if (_num_playing_events == 0)
                    {
                        DisableWwiseEngineUpdate();
                    }
                    @event.IsPlaying = false;
                }
            }
            catch (Exception e)
            {
                _log_service.AddMessage(LogMessageType.Error, e.Message);
            }
        }

        [NotNull]
        private readonly AssetService _asset_service;

        /// <summary>
        /// Token returned by AddEditorEngineMessageHandler. It is removed on project change and on
        /// Dispose.
        /// </summary>
        [CanBeNull]
        private IDisposable _event_finished_handler;

        [NotNull]
        private readonly EngineService _engine_service;

        [NotNull]
        private readonly LogService _log_service;

        [NotNull]
        private readonly IDispatcher _stingray_dispatcher;

        [NotNull]
        private readonly Timer _viewport_refresh_timer;

        /// <summary>
        /// Events started and not yet stopped or finished. The timer is started when this leaves
        /// zero and stopped when it returns to zero.
        /// </summary>
        private int _num_playing_events;
    }
}
