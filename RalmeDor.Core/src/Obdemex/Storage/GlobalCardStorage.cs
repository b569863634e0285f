using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Infrastructure;

namespace RalmeDor.Core.Obdemex.Storage
{
    /// <summary>
    /// Global card and path storage for the entire application.
    /// Manages live card instances and registered media paths.
    /// </summary>
    public static class GlobalCardStorage
    {
        private static readonly Dictionary<Guid, ObdemexCardData> _data = new();
        /// <summary>
        /// Paths compare case-insensitively, so "Clip.mp4" and "clip.MP4" count as one entry.
        /// </summary>
        private static readonly HashSet<string> _registeredPaths = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This is not checked against _data: SetFocusedCard accepts any id, and only Unregister
        /// and ClearAll reset it.
        /// </summary>
        private static Guid? _currentlyFocusedCardId = null;

        /// <summary>
        /// Unified lock for both card data and path storage operations.
        /// Uses consistent locking strategy to prevent race conditions.
        /// </summary>
        private static readonly object _syncRoot = new object();

        /// <summary>
        /// Event fired when a card is unregistered from storage.
        /// </summary>
        public static event Action<Guid> CardUnregistered;

        // ===== Card Data Storage =====

        public static void Register(ObdemexCardData data)
        {
            if (data == null) return;
            lock (_syncRoot)
            {
                // A duplicate Id is ignored and raises no event, so the first instance registered
                // stays live.
                if (!_data.ContainsKey(data.Id))
                {
                    // The event is raised while the lock is held. Monitor locks are reentrant, so
                    // a handler on this thread can call back into this class.
                    _data.Add(data.Id, data);
                    // Notify subscribers that a card was registered.
                    EngineEventBus.RaiseCardCreated(data.Id);
                }
            }
        }

        /// <summary>
        /// Clears all registered cards and media paths.
        /// Called when unloading a project to ensure clean state.
        /// </summary>
        public static void ClearAll()
        {
            lock (_syncRoot)
            {
                // Removal events fire before the dictionary is cleared, so a handler calling Get
                // on this thread still finds the card. CardUnregistered is not raised here.
                var ids = _data.Values.ToList();
                foreach (var d in ids)
                {
                    // Notify subscribers that the card was removed.
                    EngineEventBus.RaiseCardRemoved(d.Id);
                }
                _data.Clear();
                _registeredPaths.Clear();
                _currentlyFocusedCardId = null;
            }
        }

        public static bool Unregister(Guid id)
        {
            lock (_syncRoot)
            {
                if (_data.ContainsKey(id))
                {
                    _data.Remove(id);
                    // Notify subscribers that the card was removed.
                    EngineEventBus.RaiseCardRemoved(id);
                    // This re-enters _syncRoot on the same thread, which Monitor allows.
                    ClearFocusIfMatching(id);
                    EngineLog.SetComponent("Storage");
                    EngineLog.Info("Card unregistered", ("CardId", id));
                    // Subscribers run inside the lock, after the card and any matching focus are
                    // gone.
                    CardUnregistered?.Invoke(id);
                    return true;
                }
                // A missing id is not an error: it logs a warning and returns false.
                EngineLog.SetComponent("Storage");
                EngineLog.Warn("Attempted to unregister non-existent card", ("CardId", id));
                return false;
            }
        }

        public static IEnumerable<ObdemexCardData> GetAll()
        {
            lock (_syncRoot)
            {
                // The result is copied with ToList so callers can enumerate it after the lock is
                // released. Cards sort by numeric folder index, then by title ignoring case; a
                // null title sorts as an empty one.
                return _data.Values
                    .OrderBy(d => ExtractFolderIndex(d.SourceFolder))
                    .ThenBy(d => d.Title ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
        
        /// <summary>
        /// Extracts the numeric folder index from sourceFolder path.
        /// E.g., "Data/1" -> 1, "Data/10" -> 10, ensures proper numeric sorting.
        /// </summary>
        private static int ExtractFolderIndex(string sourceFolder)
        {
            try
            {
                // An empty folder, or one whose last segment is not an integer, sorts after every
                // numbered folder.
                if (string.IsNullOrWhiteSpace(sourceFolder))
                    return int.MaxValue;
                    
                // Get the last directory name from path (e.g., "Data/10" -> "10")
                var folderName = sourceFolder.TrimEnd('\\', '/').Split('\\', '/').LastOrDefault();
                
                // Try to parse as integer
                if (folderName != null && int.TryParse(folderName, out int index))
                {
                    return index;
                }
            }
            catch
            {
                // If parsing fails, use a large number to place it at the end
            }
            
            return int.MaxValue;
        }

        public static ObdemexCardData Get(Guid id)
        {
            lock (_syncRoot)
            {
                // Returns null when the id is not registered.
                _data.TryGetValue(id, out var card);
                return card;
            }
        }
        
        // ===== Currently Focused Card Management (Public API) =====
        
        /// <summary>
        /// Gets the ID of the currently focused card.
        /// </summary>
        public static Guid? GetCurrentlyFocusedCardId()
        {
            lock (_syncRoot)
            {
                return _currentlyFocusedCardId;
            }
        }
        
        /// <summary>
        /// Sets the currently focused card ID.
        /// </summary>
        public static void SetFocusedCard(Guid cardId)
        {
            lock (_syncRoot)
            {
                _currentlyFocusedCardId = cardId;
            }
        }
        
        /// <summary>
        /// Clears focus if the specified card is currently focused.
        /// Called when a card is unregistered or loses focus.
        /// </summary>
        public static void ClearFocusIfMatching(Guid cardId)
        {
            lock (_syncRoot)
            {
                if (_currentlyFocusedCardId == cardId)
                {
                    _currentlyFocusedCardId = null;
                }
            }
        }

        // ===== Media Path Registration (Public API) =====
        
        public static IReadOnlyCollection<string> GetAllPaths()
        {
            lock (_syncRoot)
            {
                // A copy is returned, so later registrations do not change what the caller holds.
                return _registeredPaths.ToList().AsReadOnly();
            }
        }
        
        public static void RegisterPath(string path)
        {
            // Blank paths are neither stored nor logged.
            if (string.IsNullOrWhiteSpace(path))
                return;
                
            lock (_syncRoot)
            {
                if (_registeredPaths.Add(path))
                {
                    EngineLog.SetComponent("Storage");
                    EngineLog.Info("Registered new media path", ("Path", path));
                }
                else
                {
                    EngineLog.Debug("Duplicate media path skipped", ("Path", path));
                }
            }
        }
        
        public static void UnregisterPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
                
            lock (_syncRoot)
            {
                // Removing a path that is not registered does nothing.
                _registeredPaths.Remove(path);
            }
        }
    }
}
