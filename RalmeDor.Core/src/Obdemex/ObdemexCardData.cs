/*
 * Keeps a process-wide map from card Guid to live card data, and declares three small event types
 * that each carry a card id as a string.
 */
using System;
using System.Collections.Concurrent;
using Serilog;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.Core.Obdemex
{
    /// <summary>
    /// Central registry for all live cards.
    /// Ensures single source of truth and eliminates parameter drilling.
    /// Thread-safe concurrent dictionary.
    /// </summary>
    public static class ObdemexCardRegistry
    {
        private static readonly ConcurrentDictionary<Guid, ObdemexCardData> _cards = new();

        public static void Register(ObdemexCardData card)
        {
            // Uses indexer assignment, so registering a card whose Id is already present replaces
            // the earlier entry instead of throwing.
            _cards[card.Id] = card;
        }

        public static ObdemexCardData? Find(Guid id)
        {
            // Returns null rather than throwing when the id is absent.
            return _cards.TryGetValue(id, out var card) ? card : null;
        }

        public static void Unregister(Guid id)
        {
            // Removing an unknown id does nothing, and the removed card is discarded.
            _cards.TryRemove(id, out _);
        }
    }

    // ─── Core Events for EventBus ──────────────────────────────────────────
    public class CardFocusRequested
    {
        public string CardId { get; }
        public CardFocusRequested(string cardId) { CardId = cardId; }
    }

    public class CardEditRequested
    {
        public string CardId { get; }
        public CardEditRequested(string cardId) { CardId = cardId; }
    }

    public class CardRenderQueued
    {
        public string CardId { get; }
        public CardRenderQueued(string cardId) { CardId = cardId; }
    }
}
