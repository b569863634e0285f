/*
 * Routes a look-audition item to a stage preview according to its kind, and keeps the stage HUD
 * and shell status in step with the outcome. Atmosphere items go to a separate atmosphere preview,
 * beat items only get guidance, and other looks are auditioned on a resolved target through the
 * preview coordinator. A shared field records the most recently requested look, so a preview that
 * finishes late does not overwrite the UI of a newer one.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.Features.SceneDirector.LookAudition;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Diagnostics;
using RalmeDor.Core;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Services;
using RalmeDor.Core.Obdemex.Storage;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using FileAccess = System.IO.FileAccess;
using FileShare = System.IO.FileShare;
using ListViewItem = System.Windows.Controls.ListViewItem;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using Thickness = System.Windows.Thickness;
using Task = System.Threading.Tasks.Task;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector  {
    public partial class SceneDirectorWindow {
        /// <summary>
        /// Every path ends in a status update or a HUD message. Any exception inside is logged and
        /// reported as "scene not changed" rather than rethrown.
        /// </summary>
        private async Task StartLookAuditionStagePreviewAsync(SceneDirectorLookAuditionItem item) {
            try {
                if (IsLookAuditionAtmosphereItem(item)) {
                    UpdateShellStatus("Previewing " + item.DisplayName + " as full-scene atmosphere. Drop it on the preview to keep it.");
                    await StartAtmosphereLookAuditionPreviewAsync(item).ConfigureAwait(continueOnCapturedContext: true);
                    return;
                }
                // Beat effects start no stage preview, yet they are still logged with result true.
                if (IsLookAuditionBeatItem(item)) {
                    UpdateShellStatus(item.DisplayName + " is a full-screen beat effect. Drop it on the preview or click it to add it to the timeline.");
                    StageControl?.ShowLookAuditionPreviewHud("Beat effect", "Drop on the preview. Then resize it in the timeline.");
                    LogLookAuditionPreview(item, true);
                    return;
                }
                SceneDirectorTargetBinding target = ResolveLookAuditionTargetForPreview();
                // This returns before the active-look field is set, so an earlier request's id
                // stays current.
                if (target is null) {
                    UpdateShellStatus("Pick a target to preview this look on the main stage.");
                    StageControl?.ShowLookAuditionPreviewHud("Select a target", "Pick a focus area to audition this look on the shot.");
                    return;
                }
                // This is set before the await so that the check after it can detect a newer
                // request.
                _activeLookAuditionPreviewId = item.LookId;
                // Passing true to ConfigureAwait resumes on the captured context, which the UI
                // calls that follow rely on.
                bool result = await _previewCoordinator.StartToyAuditionAsync(item.ToyId, target).ConfigureAwait(continueOnCapturedContext: true);
                // Suppose look A starts and look B starts before A's await completes. The field
                // then holds B's id, so A's completion skips the refresh, status update and log.
                if (_activeLookAuditionPreviewId == item.LookId) {
                    RefreshPreviewSurface();
                    if (result) {
                        StageControl?.ShowLookAuditionPreviewHud(item.DisplayName, "Temporary preview only. Click to place it.");
                    } else {
                        StageControl?.ShowLookAuditionPreviewHud(item.DisplayName, "Stage preview is busy. Tile preview is still safe.");
                    }
                    // The status text follows the same success or failure split as the HUD above.
                    UpdateShellStatus(result ? ("Previewing " + item.DisplayName + " on the selected target. Click to place it.") : (item.DisplayName + " could not be previewed right now. The tile preview is still safe."));
                    LogLookAuditionPreview(item, result);
                }
            } catch (Exception ex) {
                // The log carries the card, look and toy ids so a failed start can be traced.
                LookAuditionApplyLog.Warning(ex, "[SD_LOOK_AUDITION_STAGE_PREVIEW_FAILED] CardId={CardId} Look={LookId} ToyId={ToyId}", _cardId, item.LookId, item.ToyId);
                UpdateShellStatus("Stage preview could not start. Your scene was not changed.");
                StageControl?.ShowLookAuditionPreviewHud(item.DisplayName, "Stage preview could not start. Your scene was not changed.");
            }
        }

    }

}
