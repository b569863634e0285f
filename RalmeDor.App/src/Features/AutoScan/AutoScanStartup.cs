using RalmeDor.App.Features.EarlyAccess;
using RalmeDor.Core.AutoScan;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;
using RalmeDor.Core.Services;
using ILogger = Serilog.ILogger;

namespace RalmeDor.App.Features.AutoScan;

/// <summary>
/// AutoScan at program start: when the settings enable it and name a root folder, scans the root,
/// registers its shorts as cards and then watches the root for new ones. A card is registered
/// only when the licence allows new cards and this build creates its kind, and never twice for
/// one source folder.
/// </summary>
public sealed class AutoScanStartup : IDisposable
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "AutoScan.Startup");

    private readonly LicenseService _license;
    private readonly HashSet<string> _registeredFolders = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private AutoScanFolderWatcher? _watcher;

    public AutoScanStartup(LicenseService license)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
    }

    public async Task StartAsync(SettingsService settings)
    {
        var root = settings.AutoScanRootFolder;
        if (!settings.AutoScanEnabled || string.IsNullOrWhiteSpace(root))
        {
            Log.Information("[AUTOSCAN_START_SKIP] Enabled={Enabled} Root={Root}", settings.AutoScanEnabled, root);
            return;
        }

        var engine = new AutoScanEngine { PreferJson = settings.AutoScanPreferJson };
        Register(await engine.ScanAsync(root).ConfigureAwait(false));

        _watcher = new AutoScanFolderWatcher(engine);
        _watcher.OnBatchUpdated += batch => Register(batch);
        _watcher.Start(root);
    }

    /// <summary>
    /// Registers the batch's cards that pass the rules and returns them. A licence refusal stops
    /// the batch; a card of a closed kind is skipped.
    /// </summary>
    public IReadOnlyList<ObdemexCardData> Register(ShortBatchDefinition batch)
    {
        var added = new List<ObdemexCardData>();
        lock (_sync)
        {
            foreach (var card in AutoScanCardFactory.CreateCards(batch))
            {
                var folder = card.SourceFolder ?? string.Empty;
                if (_registeredFolders.Contains(folder) ||
                    GlobalCardStorage.GetAll().Any(c => string.Equals(c.SourceFolder, folder, StringComparison.OrdinalIgnoreCase)))
                    continue;

                if (!EarlyAccessFeatureFlags.AllowsCardCreation(card.Kind))
                {
                    Log.Information("[AUTOSCAN_CARD_BLOCKED] Folder={Folder} Kind={Kind} Reason=EarlyAccess", folder, card.Kind);
                    continue;
                }

                if (!_license.CanCreateNewCard(out var reason))
                {
                    Log.Warning("[AUTOSCAN_CARD_BLOCKED] Folder={Folder} Reason={Reason}", folder, reason);
                    break;
                }

                GlobalCardStorage.Register(card);
                _registeredFolders.Add(folder);
                added.Add(card);
            }
        }

        Log.Information("[AUTOSCAN_REGISTERED] Root={Root} Cards={Count}", batch.RootFolder, added.Count);
        return added;
    }

    public void Dispose() => _watcher?.Dispose();
}
