/*
 * Builds the release-note state for the running app. It normalizes the app's version string,
 * compares it with the version stored as seen in settings, and downloads the note text for that
 * version over HTTP. GetState drives this flow, and MarkSeen stores the current version so that
 * later GetState calls report it as seen. Downloaded text is cached per version in instance fields
 * guarded by a lock.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Draretix.Desktop.Services.Models;
using Draretix.Desktop.Services.UiSettings;

namespace Draretix.Desktop.Services
{
    public class ReleaseNoteService
    {
        private const string SeenKey = "lastSeenVersion";

        private readonly AppVersionProvider _versionProvider;
        private readonly ReleaseNoteSettingHolder _settings;

        private const string BaseUrl = "https://updates.example/release-note";

        /// <summary>
        /// One client is shared by all instances. Its requests bypass the system proxy and give up
        /// after five seconds; the resulting exception is caught in GetContent and reported as no
        /// note.
        /// </summary>
        private static readonly HttpClient Client = new(new HttpClientHandler { UseProxy = false })
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        private string? _cachedVersion;
        private string? _cachedContent;
        private readonly object _sync = new();

        public ReleaseNoteService(AppVersionProvider versionProvider, ReleaseNoteSettingHolder settings)
        {
            _versionProvider = versionProvider;
            _settings = settings;
        }

        public async Task<ReleaseNoteState> GetState()
        {
            var version = GetCurrentVersion();

            // The note counts as seen only when the stored value equals the normalized current
            // version, so a stored "v2.5.0" is unseen after an upgrade to "v2.6.0".
            var seen = _settings.TryGet(SeenKey, out string seenVersion) && seenVersion == version;

            var (lastReleased, content) = await GetContent(version);

            return new ReleaseNoteState(version, lastReleased, seen, content);
        }

        public void MarkSeen()
        {
            _settings.Update(SeenKey, GetCurrentVersion());
        }

        // "v2.5.0" -> "v2.5.0", "v2.5.0-rc3" -> "v2.5.0", "2.5" -> "v2.5.0"
        private string GetCurrentVersion()
        {
            var raw = _versionProvider.Version.DraretixDesktop;

            var match = Regex.Match(raw, @"(\d+)\.(\d+)(?:\.(\d+))?");

            if (!match.Success)
                return raw;

            var from = match.Groups[3].Success ? match.Groups[3].Value : "0";

            return $"v{match.Groups[1].Value}.{match.Groups[2].Value}.{from}";
        }

        private async Task<(bool LastReleased, string? Content)> GetContent(string version)
        {
            lock (_sync)
            {
                // Only successful downloads are cached, so a failed download is tried again on
                // every call.
                if (_cachedVersion == version && _cachedContent != null)
                    return (true, _cachedContent);
            }

            try
            {
                using var response = await Client.GetAsync($"{BaseUrl}/{version}.txt");

                // A non-success status and any exception both return (false, null), meaning there
                // is no note for this version.
                if (!response.IsSuccessStatusCode)
                    return (false, null);

                var content = await response.Content.ReadAsStringAsync();

                lock (_sync)
                {
                    _cachedVersion = version;
                    _cachedContent = content;
                }

                return (true, content);
            }
            catch
            {
                return (false, null);
            }
        }
    }
}
