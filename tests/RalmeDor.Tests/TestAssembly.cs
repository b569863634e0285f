using Xunit;

// Many services keep static state (SettingsService.Current, the per-user data folder, singletons),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
