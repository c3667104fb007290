/*
 * Maps a peripheral id to its interface and to its peripheral type, using two process-wide caches
 * filled together from one DCS GET of peripheral/v1/types. Lookups use a cached entry while the
 * last refresh is under 30 seconds old. Otherwise, or for an unknown id, they refresh and look
 * again, and return null when the id is still absent. A semaphore with a second time check lets
 * one refresh run at a time. InvalidateCache resets both caches and the timestamp, so the next
 * lookup fetches again.
 */
using FeaturesConfiguration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace WorkflowAPI.Services
{
    public class PeripheralResolver : IPeripheralResolver
    {
        // Shared static cache across all instances
        private static readonly ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled in the same refresh as _cache, but only for items with a non-empty
        /// peripheralType, so an id can be in one cache and not the other.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _typeCache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Both caches share this timestamp. MinValue makes the next lookup refresh.
        /// </summary>
        private static DateTime _lastRefresh = DateTime.MinValue;
        private static readonly TimeSpan _cacheDuration = TimeSpan.FromSeconds(30);

        private readonly string _dcsServerUrl;

        public PeripheralResolver()
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // A missing DCSURL setting leaves the URL null.
            _dcsServerUrl = config.AppSettings.Settings["DCSURL"]?.Value;
        }

        public PeripheralResolver(string dcsServerUrl)
        {
            _dcsServerUrl = dcsServerUrl;
        }

        public async Task<string> ResolvePeripheralInterfaceAsync(string peripheralId)
        {
            if (string.IsNullOrEmpty(peripheralId))
                return null;

            // A hit older than 30 seconds is not returned and falls through to a refresh.
            if (_cache.TryGetValue(peripheralId, out string iface) && DateTime.UtcNow - _lastRefresh < _cacheDuration)
            {
                return iface;
            }

            // If another lookup refreshed within the last 30 seconds, this returns at once. An
            // unknown id then yields null without a new request until the window ends.
            await RefreshCacheAsync();

            if (_cache.TryGetValue(peripheralId, out string updated))
            {
                return updated;
            }

            return null;
        }

        // Returns the peripheralType as reported by DCS (pass-through, no translation)
        public async Task<string> ResolvePeripheralTypeAsync(string peripheralId)
        {
            if (string.IsNullOrEmpty(peripheralId))
                return null;

            if (_typeCache.TryGetValue(peripheralId, out string type) && DateTime.UtcNow - _lastRefresh < _cacheDuration)
            {
                return type;
            }

            await RefreshCacheAsync();

            if (_typeCache.TryGetValue(peripheralId, out string updated))
            {
                return updated;
            }

            return null;
        }

        public void InvalidateCache()
        {
            _cache.Clear();
            _typeCache.Clear();
            _lastRefresh = DateTime.MinValue;
        }

        private async Task RefreshCacheAsync()
        {
            if (DateTime.UtcNow - _lastRefresh < _cacheDuration)
                return;

            await _refreshLock.WaitAsync();
            try
            {
                // Checked again under the lock, so callers that waited while another refresh ran
                // return without sending a second request.
                if (DateTime.UtcNow - _lastRefresh < _cacheDuration)
                    return;

                using (var client = new RestClient(_dcsServerUrl))
                {
                    var request = new RestRequest("peripheral/v1/types", Method.Get);
                    request.Timeout = TimeSpan.FromSeconds(10);

                    RestResponse response = await client.ExecuteGetAsync(request);

                    // An empty or missing body leaves both caches as they are but still stamps
                    // _lastRefresh below, so old entries are served for another 30 seconds.
                    if (!string.IsNullOrEmpty(response.Content))
                    {
                        JToken parsed = null;
                        try
                        {
                            parsed = JToken.Parse(response.Content);
                        }
                        catch (JsonReaderException)
                        {
                            parsed = null;
                        }

                        // Invalid JSON or a non-array body empties both caches, so every lookup
                        // returns null until a later refresh.
                        if (parsed is JArray)
                        {
                            List<ReaderPeripheralProperty> valueObject = JsonConvert.DeserializeObject<List<ReaderPeripheralProperty>>(response.Content);

                            _cache.Clear();
                            _typeCache.Clear();
                            if (valueObject != null)
                            {
                                foreach (var item in valueObject)
                                {
                                    if (!string.IsNullOrEmpty(item.peripheralId) && !string.IsNullOrEmpty(item.peripheralInterface))
                                    {
                                        // Interfaces are stored lowercase, so "DALI" becomes
                                        // "dali". A duplicate id keeps the last item's values.
                                        _cache[item.peripheralId] = item.peripheralInterface.ToLowerInvariant();
                                    }
                                    if (!string.IsNullOrEmpty(item.peripheralId) && !string.IsNullOrEmpty(item.peripheralType))
                                    {
                                        _typeCache[item.peripheralId] = item.peripheralType;
                                    }
                                }
                            }
                        }
                        else
                        {
                            _cache.Clear();
                            _typeCache.Clear();
                        }
                    }

                    // Stamped for every response, whether or not it filled the caches.
                    _lastRefresh = DateTime.UtcNow;
                }
            }
            finally
            {
                _refreshLock.Release();
            }
        }
    }
}
