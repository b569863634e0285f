/*
 * Holds the display state of one preview tile for a named variant and raises PropertyChanged so
 * bound UI refreshes. Name, Recipe and AccentText are fixed at construction, and the other values
 * are set from outside. Each setter returns early when the value is unchanged. String setters
 * store null as an empty string. Setters that feed computed properties (HasPreview,
 * PreviewSourceUri, HasAutoFx, AutoFxBadgeText) also raise change notices for those, because
 * computed getters have no setter of their own to do it.
 */
using System;
using System.ComponentModel;

namespace RalmeDor.App.Features.BeatMusic;

public sealed class BeatMusicVariantPreviewTileViewModel : INotifyPropertyChanged
{
    private bool _isRendering;
    private bool _isReady;
    private bool _isSelected;
    private bool _isPlaying;
    private int _autoFxCount;
    private string _previewPath = string.Empty;
    /// <summary>
    /// These are the texts shown before a caller sets anything. The badge default is the same text
    /// ProductBadge's setter falls back to for blank input.
    /// </summary>
    private string _statusText = "Waiting";
    private string _autoFxSummary = "Auto FX not built yet.";
    private string _productBadge = "VERIFYING FX";
    private string _productSummary = string.Empty;
    private string _effectFamilySummary = string.Empty;

    /// <summary>
    /// The three values are stored as given, with no null check. They never change afterwards, so
    /// they raise no notifications.
    /// </summary>
    public BeatMusicVariantPreviewTileViewModel(string name, string recipe, string accentText)
    {
        Name = name;
        Recipe = recipe;
        AccentText = accentText;
    }

    public string Name { get; }

    public string Recipe { get; }

    public string AccentText { get; }

    public string LowResText => "Low-res real FX preview";

    public string PreviewPath
    {
        get => _previewPath;
        set
        {
            // The comparison uses the raw incoming value, before null is turned into an empty
            // string, with ordinal (exact character) equality.
            if (string.Equals(_previewPath, value, StringComparison.Ordinal))
            {
                return;
            }

            _previewPath = value ?? string.Empty;
            OnPropertyChanged(nameof(PreviewPath));
            // HasPreview and PreviewSourceUri are computed from the path. Bindings on them refresh
            // only because these extra notices are raised here.
            OnPropertyChanged(nameof(HasPreview));
            OnPropertyChanged(nameof(PreviewSourceUri));
        }
    }

    /// <summary>
    /// A non-blank path must be an absolute path or URI. A relative one makes the Uri constructor
    /// throw when this getter is read.
    /// </summary>
    public Uri? PreviewSourceUri => HasPreview
        ? new Uri(PreviewPath, UriKind.Absolute)
        : null;

    public bool HasPreview => !string.IsNullOrWhiteSpace(PreviewPath);

    public bool HasAutoFx => AutoFxCount > 0;

    /// <summary>
    /// For example, with the default badge and a count of 3 this gives "VERIFYING FX · FX ×3". A
    /// count of 0 gives "FX —" and ignores the badge.
    /// </summary>
    public string AutoFxBadgeText => AutoFxCount > 0
        ? $"{ProductBadge} · FX ×{AutoFxCount}"
        : "FX —";

    public string ProductBadge
    {
        get => _productBadge;
        set
        {
            // Null, empty or whitespace input restores the default badge. Other input is trimmed,
            // so "  LIVE " is stored as "LIVE" and equals a stored "LIVE".
            var normalized = string.IsNullOrWhiteSpace(value)
                ? "VERIFYING FX"
                : value.Trim();
            if (string.Equals(_productBadge, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _productBadge = normalized;
            OnPropertyChanged(nameof(ProductBadge));
            // The badge text embeds ProductBadge, so it must be re-read whenever the badge
            // changes.
            OnPropertyChanged(nameof(AutoFxBadgeText));
        }
    }

    public string ProductSummary
    {
        get => _productSummary;
        set
        {
            if (string.Equals(_productSummary, value, StringComparison.Ordinal))
            {
                return;
            }

            _productSummary = value ?? string.Empty;
            OnPropertyChanged(nameof(ProductSummary));
        }
    }

    public string EffectFamilySummary
    {
        get => _effectFamilySummary;
        set
        {
            if (string.Equals(_effectFamilySummary, value, StringComparison.Ordinal))
            {
                return;
            }

            _effectFamilySummary = value ?? string.Empty;
            OnPropertyChanged(nameof(EffectFamilySummary));
        }
    }

    public int AutoFxCount
    {
        get => _autoFxCount;
        set
        {
            // Negative counts clamp to zero, so -2 is stored as 0 and counts as no FX.
            var normalized = Math.Max(0, value);
            if (_autoFxCount == normalized)
            {
                return;
            }

            _autoFxCount = normalized;
            OnPropertyChanged(nameof(AutoFxCount));
            // Both HasAutoFx and the badge text depend on the count.
            OnPropertyChanged(nameof(HasAutoFx));
            OnPropertyChanged(nameof(AutoFxBadgeText));
        }
    }

    public string AutoFxSummary
    {
        get => _autoFxSummary;
        set
        {
            if (string.Equals(_autoFxSummary, value, StringComparison.Ordinal))
            {
                return;
            }

            _autoFxSummary = value ?? string.Empty;
            OnPropertyChanged(nameof(AutoFxSummary));
        }
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            if (string.Equals(_statusText, value, StringComparison.Ordinal))
            {
                return;
            }

            _statusText = value ?? string.Empty;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// The four flags are set separately, and nothing here keeps any pair of them consistent with
    /// each other.
    /// </summary>
    public bool IsRendering
    {
        get => _isRendering;
        set
        {
            if (_isRendering == value)
            {
                return;
            }

            _isRendering = value;
            OnPropertyChanged(nameof(IsRendering));
        }
    }

    public bool IsReady
    {
        get => _isReady;
        set
        {
            if (_isReady == value)
            {
                return;
            }

            _isReady = value;
            OnPropertyChanged(nameof(IsReady));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            if (_isPlaying == value)
            {
                return;
            }

            _isPlaying = value;
            OnPropertyChanged(nameof(IsPlaying));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Every caller passes an explicit nameof, so the CallerMemberName default goes unused here.
    /// The null-conditional call does nothing when no handler is subscribed.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
