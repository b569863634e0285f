/*
 * Turns file drops from the UI into commands on a shared CommandStack. A drop on the empty canvas
 * creates a card and attaches the file to it as one composite command. A drop on an existing card
 * replaces that card's media. Init has to be called first; until then both handlers log an error
 * and return. Exceptions raised while building or running the commands are logged and not passed
 * on.
 */
namespace RalmeDor.Core.Infrastructure
{
    using RalmeDor.Core.Infrastructure.Commands;
    using System;
    using System.IO;

    public static class DropHandlerEngineAdapter
    {
        /// <summary>
        /// This is null until Init is called; after that, every drop uses the stack set by the last
        /// Init call.
        /// </summary>
        private static CommandStack? _commandStack;

        /// <summary>
        /// The extension is lowercased before the comparison, so "photo.JPG" counts as an image. A
        /// null path becomes an empty string, which has no extension and gives false.
        /// </summary>
        private static bool IsImageFile(string filePath) =>
            Path.GetExtension(filePath ?? string.Empty).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp";

        public static void Init(CommandStack stack)
        {
            _commandStack = stack;
            EngineLog.SetComponent("DropHandler");
            EngineLog.Info("DropHandlerEngineAdapter initialized");
        }

        public static void OnCanvasDrop(string filePath)
        {
            if (_commandStack == null)
            {
                EngineLog.SetComponent("DropHandler");
                EngineLog.Error("OnCanvasDrop called but CommandStack not initialized");
                return;
            }

            try
            {
                EngineLog.SetComponent("DropHandler");
                // The new card's id is fixed when CreateCardCommand is constructed, so the media
                // command below can target it before the card is registered. The composite runs
                // the two commands in that order and undoes them as one stack entry.
                EngineLog.Info("Drop detected on Canvas", ("File", filePath));

                // Step 1: Create a new card
                var createCmd = new CreateCardCommand("UserDrop", $"File={filePath}");

                // Step 2: Replace the media into that new card
                var replaceCmd = new ReplaceMediaCommand(
                    createCmd.Context.TargetCardId ?? Guid.Empty,
                    filePath,
                    isImage: IsImageFile(filePath),
                    source: "UserDrop",
                    detail: "Auto-Attach");

                // Step 3: Link both into a CompositeCommand
                var composite = new CompositeCommand(
                    new ICommand[] { createCmd, replaceCmd },
                    "CreateCard+AttachMedia",
                    "UserDrop",
                    $"File={filePath}"
                );

                // Step 4: Execute through the CommandStack
                _commandStack.ExecuteCommand(composite);
            }
            catch (Exception ex)
            {
                // An exception that CompositeCommand rethrows after its rollback ends up here, so
                // a failed drop leaves only a log entry.
                EngineLog.Error("Exception in OnCanvasDrop", ("Exception", ex.Message));
            }
        }

        /// <summary>
        /// cardId is passed to the media command as given and is not checked against storage here.
        /// </summary>
        public static void OnCardDrop(Guid cardId, string filePath)
        {
            if (_commandStack == null)
            {
                EngineLog.SetComponent("DropHandler");
                EngineLog.Error("OnCardDrop called but CommandStack not initialized");
                return;
            }

            try
            {
                EngineLog.SetComponent("DropHandler");
                EngineLog.Info("Drop detected on existing Card", ("CardId", cardId), ("File", filePath));

                // Directly replace media inside the targeted card
                var replaceCmd = new ReplaceMediaCommand(
                    cardId,
                    filePath,
                    isImage: IsImageFile(filePath),
                    source: "UserDrop",
                    detail: "Replace Media via Drop");

                // This runs as a single command, so one undo reverts only this media replacement.
                _commandStack.ExecuteCommand(replaceCmd);
            }
            catch (Exception ex)
            {
                EngineLog.Error("Exception in OnCardDrop", ("Exception", ex.Message));
            }
        }
    }
}
