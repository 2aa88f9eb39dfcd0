namespace PiiGateway;

using System;

/// <summary>
/// Supplies a dictionary that is loaded on demand (from a database, a file, a secrets store) and cached
/// for a while, rather than built anew for every request. Pass the result of <see cref="Get"/> as the dictionary.
///
/// The entry ceiling is checked against the loaded value each time the cache is refreshed, not only the
/// first time a value is built.
/// </summary>
public sealed class DictionaryProvider
{
    /// <summary>The default entry ceiling: 20,000 entries.</summary>
    public const int GatewayMaxEntries = 20000;

    /// <summary>
    /// Used when the caller passes no ttl.
    /// </summary>
    private static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);

    private readonly Func<PiiDictionary> _load;
    private readonly TimeSpan _ttl;
    private readonly int _ceiling;
    private readonly object _gate = new();
    private PiiDictionary? _cached;
    /// <summary>
    /// MinValue means already expired, so the first Get always loads.
    /// </summary>
    private DateTime _expiresAt = DateTime.MinValue;

    /// <param name="load">Called when the cache is empty or expired. Runs synchronously; keep it fast, or refresh from a background thread and call <see cref="Invalidate"/>.</param>
    /// <param name="ttl">How long a loaded dictionary is reused. Defaults to five minutes.</param>
    /// <param name="maxEntries">The entry ceiling enforced on each loaded dictionary, checked on every refresh, not just the first.</param>
    public DictionaryProvider(Func<PiiDictionary> load, TimeSpan? ttl = null, int maxEntries = GatewayMaxEntries)
    {
        _load = load ?? throw new ArgumentNullException(nameof(load));
        _ttl = ttl ?? DefaultTtl;
        // The ceiling is not range-checked; zero or a negative value makes every non-empty load
        // throw.
        _ceiling = maxEntries;
    }

    /// <summary>Returns the cached dictionary, loading a fresh one when the cache has expired. The ceiling is checked against the value just loaded, so a dictionary grown between calls is caught on the refresh that fetches it.</summary>
    public PiiDictionary Get()
    {
        // The load runs under the lock, so concurrent callers wait for one load instead of each
        // loading.
        lock (_gate)
        {
            // Expiry is compared in UTC, so clock shifts from time zones and daylight saving do
            // not stretch or cut the ttl.
            if (_cached != null && DateTime.UtcNow < _expiresAt)
            {
                return _cached;
            }
            // A load that throws leaves the previous cache and expiry as they were, so the next
            // call tries again.
            var loaded = _load();
            var entries = loaded.CountEntries();
            // An over-ceiling load is thrown out before it is cached, so the old value stays until
            // it expires.
            if (entries > _ceiling)
            {
                throw new InvalidOperationException(
                    $"the dictionary has {entries} entries and the ceiling is {_ceiling}; " +
                    "narrow it to the case you are asking about rather than sending the whole database");
            }
            _cached = loaded;
            // The ttl runs from the end of the load, not its start.
            _expiresAt = DateTime.UtcNow + _ttl;
            return loaded;
        }
    }

    /// <summary>Discards the cached dictionary so the next call reloads it.</summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            // Clearing both fields means the next Get reloads whatever time it is.
            _cached = null;
            _expiresAt = DateTime.MinValue;
        }
    }
}
