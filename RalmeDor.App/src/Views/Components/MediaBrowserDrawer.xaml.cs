/*
 * Shows the files found in the configured media folders and the paths the cards register, lets the
 * user filter them by kind, and lets them drag one item out of the list. Reload rebuilds _all from
 * the settings and classifies each file, then ApplyFilter narrows that list by the combo's
 * selection into ItemsList. Loaded, the Refresh button and watcher events all lead to Reload,
 * while changing the filter only reruns ApplyFilter. The host owns docking: the button raises
 * DockToggleRequested, and the host reports the result back through SetDockedState, which updates
 * the button label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalmeDor.App.Interop;
using RalmeDor.Core.Obdemex.Storage;
using RalmeDor.Core.Services;

namespace RalmeDor.App.Views.Components
{
    public partial class MediaBrowserDrawer : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Kind of a single media entry; a filter value can be "All", which a single item never is.
        /// </summary>
        public enum MediaItemKind
        {
            Image,
            Video,
            Audio,
            Text,
            Effect
        }

        /// <summary>
        /// Filter choices for the browser: "All" plus one plural per item kind.
        /// </summary>
        private enum MediaFilterKind
        {
            All,
            Images,
            Videos,
            Audio,
            Text,
            Effects
        }

        public sealed record MediaItem(string Path, string Name, MediaItemKind Kind);

        /// <summary>
        /// Holds every classified file from the last Reload; ApplyFilter only reads it, so changing
        /// the filter never touches the disk.
        /// </summary>
        private readonly List<MediaItem> _all = new();
        private bool _isDocked;
        /// <summary>
        /// Position in ItemsList coordinates, recorded on mouse down and compared on mouse move.
        /// </summary>
        private Point _dragStart;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// True asks the host to dock the drawer into the main window, false to float it.
        /// </summary>
        public event EventHandler<bool>? DockToggleRequested;

        public string DockButtonLabel => _isDocked ? "Undock" : "Dock";

        public MediaBrowserDrawer()
        {
            InitializeComponent();
            FilterCombo.ItemsSource = Enum.GetValues(typeof(MediaFilterKind));
            FilterCombo.SelectedItem = MediaFilterKind.All;
            Loaded += (_, _) => Reload();
            // The media folder watcher raises on a pool thread; the list reloads on the UI thread.
            Loaded += (_, _) =>
            {
                // Loaded can fire again after an unload, so removing before adding keeps a single
                // subscription.
                WatcherService.Instance.OnMediaChanged -= OnMediaChanged;
                WatcherService.Instance.OnMediaChanged += OnMediaChanged;
            };
            Unloaded += (_, _) => WatcherService.Instance.OnMediaChanged -= OnMediaChanged;
        }

        /// <summary>
        /// BeginInvoke queues the reload without blocking the watcher thread; several quick events
        /// each queue a full reload.
        /// </summary>
        private void OnMediaChanged() => Dispatcher.BeginInvoke(new Action(Reload));

        public void SetDockedState(bool docked)
        {
            // Only the label follows this state; nothing here moves the window.
            _isDocked = docked;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DockButtonLabel)));
        }

        /// <summary>
        /// Lists the files of the settings' media folders, the extra folders and every path
        /// registered by the cards, each file once.
        /// </summary>
        public void Reload()
        {
            _all.Clear();
            var s = SettingsService.Current;
            var folders = new List<string?> { s.MediaFolder, s.ImagesFolder, s.VideosFolder, s.AudioFolder, s.EffectsFolder };
            folders.AddRange(s.MediaBrowserExtraFolders ?? new List<string>());

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<string>();
            // Null and blank entries are dropped, and folders are deduplicated case-insensitively,
            // so a folder set as both MediaFolder and ImagesFolder is read once. EnumerateFiles
            // lists only top-level files.
            foreach (var folder in folders.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (Directory.Exists(folder))
                        files.AddRange(Directory.EnumerateFiles(folder!));
                }
                catch (Exception ex)
                {
                    // A folder that fails is logged and skipped, so the other folders still get
                    // listed.
                    LoggerService.LogWarning("MediaBrowser", $"Folder could not be read: {folder} ({ex.Message})");
                }
            }
            // Card paths are kept only while their file still exists.
            files.AddRange(GlobalCardStorage.GetAllPaths().Where(File.Exists));

            foreach (var file in files)
            {
                // Case-insensitive, so C:\a.png from a folder and c:\A.PNG from a card give one
                // item; folder files come first, so their spelling wins.
                if (!seen.Add(file)) continue;
                // Files with no recognised kind are left out.
                var kind = ResolveKind(file, s.EffectsFolder);
                if (kind.HasValue)
                    _all.Add(new MediaItem(file, System.IO.Path.GetFileName(file), kind.Value));
            }

            ApplyFilter();
        }

        private static MediaItemKind? ResolveKind(string path, string? effectsFolder)
        {
            // The effects check runs first, so an image inside the effects folder counts as
            // Effect, not Image; it is a plain string-prefix test on the path.
            if (!string.IsNullOrWhiteSpace(effectsFolder) &&
                path.StartsWith(effectsFolder, StringComparison.OrdinalIgnoreCase))
                return MediaItemKind.Effect;
            if (MediaExtensions.IsImage(path)) return MediaItemKind.Image;
            if (MediaExtensions.IsVideo(path)) return MediaItemKind.Video;
            if (MediaExtensions.IsAudio(path)) return MediaItemKind.Audio;
            // Only .txt and .srt count as Text; anything else reaches null.
            var ext = System.IO.Path.GetExtension(path);
            if (ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) || ext.Equals(".srt", StringComparison.OrdinalIgnoreCase))
                return MediaItemKind.Text;
            return null;
        }

        private void ApplyFilter()
        {
            // A selection that is not a MediaFilterKind, such as null, falls back to All.
            var filter = FilterCombo.SelectedItem is MediaFilterKind f ? f : MediaFilterKind.All;
            var shown = _all.Where(i => filter switch
            {
                MediaFilterKind.Images => i.Kind == MediaItemKind.Image,
                MediaFilterKind.Videos => i.Kind == MediaItemKind.Video,
                MediaFilterKind.Audio => i.Kind == MediaItemKind.Audio,
                MediaFilterKind.Text => i.Kind == MediaItemKind.Text,
                MediaFilterKind.Effects => i.Kind == MediaItemKind.Effect,
                _ => true
            }).ToList();
            ItemsList.ItemsSource = shown;
            // The empty message covers both empty folders and a filter that excludes everything,
            // for example Videos when only images are listed.
            EmptyText.Text = shown.Count == 0 ? "No media found in the media folders." : $"{shown.Count} items";
        }

        private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips filtering while ItemsList has not been created yet, such as a selection change
            // raised during InitializeComponent.
            if (ItemsList != null) ApplyFilter();
        }

        private void OnRefreshClick(object sender, RoutedEventArgs e) => Reload();

        private void OnDockToggleClick(object sender, RoutedEventArgs e)
        {
            // Asks for the opposite state; _isDocked stays the same until the host calls
            // SetDockedState.
            DockToggleRequested?.Invoke(this, !_isDocked);
        }

        private void OnItemsMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(ItemsList);
        }

        /// <summary>
        /// Images, videos and audio go out as the app's own media-drag JSON plus a file drop;
        /// text and effect files as a file drop only.
        /// </summary>
        private void OnItemsMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(ItemsList);
            // The drag begins only after the pointer moves at least the system drag distance on
            // one axis, so an ordinary click still just selects.
            if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            // Drags the selected item, not necessarily the one under the pointer.
            if (ItemsList.SelectedItem is not MediaItem item) return;

            try
            {
                var data = new DataObject();
                data.SetData(System.Windows.DataFormats.FileDrop, new[] { item.Path });
                // Text and Effect map to null, so they carry no MediaDrag entry.
                MediaKind? kind = item.Kind switch
                {
                    MediaItemKind.Image => MediaKind.Image,
                    MediaItemKind.Video => MediaKind.Video,
                    MediaItemKind.Audio => MediaKind.Audio,
                    _ => null
                };
                if (kind.HasValue)
                    data.SetData(Interop.DataFormats.MediaDrag, System.Text.Json.JsonSerializer.Serialize(new MediaDragPayload { Type = kind.Value, Path = item.Path }));
                // Only the Copy effect is offered, so a drop never moves the source file.
                DragDrop.DoDragDrop(ItemsList, data, DragDropEffects.Copy);
            }
            catch (Exception ex)
            {
                // A failed drag is logged and swallowed, so the list stays usable.
                LoggerService.LogError("MediaBrowser", "Media drag failed", ex);
            }
        }
    }
}
