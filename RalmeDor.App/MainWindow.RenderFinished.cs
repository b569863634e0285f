using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using RalmeDor.App.Features.Output;
using RalmeDor.App.Features.Output.ResultReview;
using RalmeDor.App.Publishing.Views;
using RalmeDor.App.UI;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Obdemex.Storage;

namespace RalmeDor.App
{
    /// <summary>
    /// The prompt after a final render: upload (Publish Review), open the folder, or later.
    /// </summary>
    public partial class MainWindow
    {
        private void AttachRenderFinishedPrompt()
        {
            EngineEventBus.CardRenderFinalOutputReady += OnCardRenderFinalOutputReady;
            // Unsubscribing on Closed stops the static bus from keeping this window alive and from
            // queuing prompts for a window that is gone.
            Closed += (_, _) => EngineEventBus.CardRenderFinalOutputReady -= OnCardRenderFinalOutputReady;
        }

        /// <summary>
        /// Raised on the render thread; the prompt is shown on this window's dispatcher.
        /// </summary>
        private void OnCardRenderFinalOutputReady(Guid cardId, Guid jobId, string outputPath)
        {
            // BeginInvoke queues the prompt without blocking, so the render thread carries on
            // while the modal prompt waits for the user.
            Dispatcher.BeginInvoke(new Action(() => ShowRenderFinishedPrompt(cardId, jobId, outputPath)));
        }

        private void ShowRenderFinishedPrompt(Guid cardId, Guid jobId, string outputPath)
        {
            var prompt = new RenderFinishedPromptWindow(
                "Your video has been rendered and saved.",
                outputPath,
                "Upload",
                "Open folder") { Owner = this };
            // ShowDialog returns only after the prompt closes, so Choice is read once the user has
            // answered; any choice other than the two below does nothing.
            prompt.ShowDialog();

            try
            {
                switch (prompt.Choice)
                {
                    case RenderFinishedPromptChoice.Upload:
                        // A null context means the rendered output could not be resolved; the user
                        // gets a short status message instead of a review window.
                        var ctx = new RenderResultReviewContextBuilder().Build(GlobalCardStorage.Get(cardId), jobId, outputPath, null);
                        if (ctx == null)
                        {
                            UiFeedback.SetStatus("The rendered video could not be found.", autoRevertSeconds: 3);
                            return;
                        }
                        new PublishReviewWindow(ctx.Draft) { Owner = this }.Show();
                        break;

                    case RenderFinishedPromptChoice.OpenFolder:
                        // If the file has gone since rendering, nothing opens and no message is
                        // shown.
                        if (!File.Exists(outputPath)) return;
                        // The quotes keep a path with spaces as one argument to /select.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = $"/select,\"{outputPath}\"",
                            UseShellExecute = true
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, because the prompt has already closed by this point.
                Log.Warning(ex, "[MAIN_RENDER_FINISHED_PROMPT_FAIL] Card={CardId} Choice={Choice}", cardId, prompt.Choice);
            }
        }
    }
}
