/*
 * Creates a new card's data in the constructor and registers it in GlobalCardStorage on Execute,
 * after a license check, then announces it through EngineEventBus.RaiseCardCreated. Undo removes
 * the card from storage by id. Because the id is fixed at construction, other commands can target
 * the card before it is registered. Executing again after Undo registers the same data instance
 * under the same id.
 */
namespace RalmeDor.Core.Infrastructure.Commands
{
    using RalmeDor.Core.Obdemex.Models;
    using RalmeDor.Core.Obdemex.Storage;
    using RalmeDor.Core.Licensing;
    using System;

    public sealed class CreateCardCommand : ICommand
    {
        private readonly Guid _cardId; // ✅ readonly 보장
        private readonly ObdemexCardData _cardData;
        private bool _executed;

        public string Name => "CreateCard";
        public EngineCommandContext Context { get; }

        /// <summary>
        /// source and detail are stored only in Context, next to the pinned card id.
        /// </summary>
        public CreateCardCommand(string source = "Unknown", string detail = "")
        {
            // ✅ Deterministic assignment: ObdemexCardData 내부 생성된 Id를 final로 pin
            _cardData = new ObdemexCardData(null);
            _cardId = _cardData.Id;

            Context = new EngineCommandContext(_cardId, source, detail);
        }

        public void Execute()
        {
            EngineLog.SetComponent("CreateCardCommand");

            if (_executed)
            {
                EngineLog.Warn("Execute called but command was already executed", ("CardId", _cardId));
                return;
            }

            try
            {
                // When the license refuses, the method returns without setting _executed, so a
                // later Undo only warns. A caller such as CompositeCommand sees a normal return
                // and goes on to its next child.
                if (!LicenseService.Instance.CanCreateNewCard(out string reason))
                {
                    EngineLog.Warn("CreateCard blocked by license", ("CardId", _cardId), ("Reason", reason));
                    return;
                }

                GlobalCardStorage.Register(_cardData);
                // _executed is set before logging and raising, so if a later step throws, the card
                // stays registered and Undo can still remove it.
                _executed = true;

                EngineLog.Info("Card created and registered", ("CardId", _cardId), ("Timestamp", Context.Timestamp));
                EngineEventBus.RaiseCardCreated(_cardId);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the caller's flow continues as if
                // Execute had returned normally.
                EngineLog.Error("Failed to execute CreateCardCommand", ("Exception", ex.Message), ("CardId", _cardId));
            }
        }

        public void Undo()
        {
            EngineLog.SetComponent("CreateCardCommand");

            if (!_executed)
            {
                EngineLog.Warn("Undo called but command was never executed", ("CardId", _cardId));
                return;
            }

            try
            {
                // The result of Unregister is only logged, and _executed is cleared whether or not
                // a card was removed.
                var removed = GlobalCardStorage.Unregister(_cardId);
                EngineLog.Info("Undo CreateCard executed", ("CardId", _cardId), ("Removed", removed));
                _executed = false;
            }
            catch (Exception ex)
            {
                EngineLog.Error("Failed to undo CreateCardCommand", ("Exception", ex.Message), ("CardId", _cardId));
            }
        }
    }
}
