/*
 * Swaps one card's image path or media path for a new value and can put the old value back.
 * Execute looks the card up in GlobalCardStorage, records the current path of the chosen kind,
 * writes the new one, sets _executed, and then notifies EngineEventBus and VisualEventRouter. Undo
 * writes the recorded path back and sends the same two notifications. The _executed flag makes the
 * two calls alternate: a second Execute, or an Undo before any Execute, only logs a warning.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;

namespace RalmeDor.Core.Infrastructure.Commands
{
    public sealed class ReplaceMediaCommand : ICommand
    {
        /// <summary>
        /// Static, so one lock is shared by every instance. Execute and Undo of all
        /// ReplaceMediaCommand objects run one at a time, not just calls on the same command.
        /// </summary>
        private static readonly object _sync = new object();

        private readonly Guid _targetCardId;

        private readonly string _newMediaPath;

        /// <summary>
        /// True targets ObdemexCardData.ImagePath and false targets MediaPath; Execute and Undo
        /// both branch on it.
        /// </summary>
        private readonly bool _isImage;

        /// <summary>
        /// Refilled by each successful Execute, so after Execute, Undo, Execute it holds the value
        /// read on the second Execute. It may be null, and Undo then writes null back.
        /// </summary>
        private string _oldMediaPath;

        private bool _executed;

        public string Name => "ReplaceMedia";

        public EngineCommandContext Context { get; }

        public ReplaceMediaCommand(Guid cardId, string newMediaPath, bool isImage, string source = "Unknown", string detail = "")
        {
            _targetCardId = cardId;
            _newMediaPath = newMediaPath;
            _isImage = isImage;
            Context = new EngineCommandContext(cardId, source, detail);
        }

        public void Execute()
        {
            lock (_sync)
            {
                if (_executed)
                {
                    Log.Warning("⚠️ ReplaceMedia.Execute called twice | Card {CardId}", _targetCardId);
                    return;
                }

                // The card is fetched again on every call rather than kept. If the card is missing
                // from storage, the call logs an error and leaves _executed unchanged.
                ObdemexCardData obdemexCardData = GlobalCardStorage.Get(_targetCardId);
                if (obdemexCardData == null)
                {
                    Log.Error("❌ ReplaceMedia.Execute failed: card not found | Card {CardId}", _targetCardId);
                    return;
                }

                try
                {
                    _oldMediaPath = (_isImage ? obdemexCardData.ImagePath : obdemexCardData.MediaPath);
                    if (_isImage)
                    {
                        obdemexCardData.ImagePath = _newMediaPath;
                    }
                    else
                    {
                        obdemexCardData.MediaPath = _newMediaPath;
                    }

                    // Set only after the write succeeds, so if reading or assigning the path
                    // throws, the flag stays false and Undo will refuse. If a notification below
                    // throws, the flag is already true and the exception is only logged.
                    _executed = true;
                    Log.Information("🖼️ Media replaced | Card {CardId} | Old={Old} | New={New} | IsImage={IsImage}", _targetCardId, _oldMediaPath ?? "null", _newMediaPath, _isImage);
                    EngineEventBus.RaiseCardMediaChanged(_targetCardId);
                    VisualEventRouter.OnCardMediaChanged(_targetCardId);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "❌ ReplaceMedia.Execute exception | Card {CardId} | Stack={Stack}", _targetCardId, ex.StackTrace ?? "no-trace");
                }
            }
        }

        public void Undo()
        {
            lock (_sync)
            {
                if (!_executed)
                {
                    Log.Warning("⚠️ ReplaceMedia.Undo called but not executed | Card {CardId}", _targetCardId);
                    return;
                }

                ObdemexCardData obdemexCardData = GlobalCardStorage.Get(_targetCardId);
                if (obdemexCardData == null)
                {
                    Log.Error("❌ ReplaceMedia.Undo failed: card not found | Card {CardId}", _targetCardId);
                    return;
                }

                try
                {
                    if (_isImage)
                    {
                        obdemexCardData.ImagePath = _oldMediaPath;
                    }
                    else
                    {
                        obdemexCardData.MediaPath = _oldMediaPath;
                    }

                    _executed = false;
                    Log.Information("↩️ Undo ReplaceMedia | Card {CardId} | Restored={Old}", _targetCardId, _oldMediaPath ?? "null");
                    EngineEventBus.RaiseCardMediaChanged(_targetCardId);
                    VisualEventRouter.OnCardMediaChanged(_targetCardId);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "❌ ReplaceMedia.Undo exception | Card {CardId} | Stack={Stack}", _targetCardId, ex.StackTrace ?? "no-trace");
                }
            }
        }
    }
}
