/*
 * Contract the ranking dock uses to read the active card, hear change events and edit the title,
 * slots, preview, render and overlay flags.
 */
using System;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Services.Ranking.Docking;

public interface IRankingDockContext
{
    Guid? ActiveCardId { get; }
    ObdemexCardData ActiveCard { get; }
    event EventHandler ActiveCardChanged;
    event EventHandler CardStateChanged;
    event EventHandler PreviewRefreshRequested;

    void SetTitleText(string text);
    /// <summary>
    /// Takes a scale, not a point size.
    /// </summary>
    void SetTitleFontSize(double scale);
    void SetTitleColor(string hexColor);

    void AddSlot();
    void RemoveSlot(Guid slotId);
    void MoveSlot(Guid slotId, int newRank);

    void PlayPreview();
    void PausePreview();
    void RequestRender();

    void SetHasRankingOverlay(bool value);
    void SetHasTitle(bool value);
    void SetIsEditable(bool value);
}
