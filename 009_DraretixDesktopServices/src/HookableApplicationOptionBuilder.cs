/*
 * Builds the launch options for a hooked application from the first proxy settings snapshot and
 * the UI settings. It picks the bound endpoint to connect to, exports the CA certificate as PEM,
 * and attaches the custom environment variables stored as JSON under a UI setting key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Draretix.Desktop.Launcher;
using Draretix.Desktop.Services.Models;
using Draretix.Desktop.Services.UiSettings;

namespace Draretix.Desktop.Services
{
    public class HookableApplicationOptionBuilder
    {
        /// <summary>
        /// Key under which the UI settings store the environment variables as a JSON object of
        /// string to string.
        /// </summary>
        internal const string CustomEnvVarsKey = "customEnvironmentVariables";

        private readonly IObservable<DraretixSettingsHolder> _draretixSettingHolderObservable;
        private readonly UiSettingHolder _uiSettingHolder;

        public HookableApplicationOptionBuilder(
            IObservable<DraretixSettingsHolder> draretixSettingHolderObservable,
            UiSettingHolder uiSettingHolder)
        {
            _draretixSettingHolderObservable = draretixSettingHolderObservable;
            _uiSettingHolder = uiSettingHolder;
        }

        public async Task<HookableApplicationRunOptions?> GetRunOptions()
        {
            // Only the first settings value is used, so each call reflects the settings at the
            // time of the call.
            var draretixSettingHolder = await _draretixSettingHolderObservable.FirstAsync();

            // Descending order on the Default flag puts default endpoints first. Without a
            // default, the first endpoint in list order is used.
            var bindPoint = draretixSettingHolder.StartupSetting.BoundPoints
                                               .OrderByDescending(r => r.Default)
                                               .FirstOrDefault();

            // With no bound endpoints there is nothing to connect to, so no options are built.
            if (bindPoint == null)
            {
                return null;
            }

            var caCertificate = draretixSettingHolder.StartupSetting.CaCertificate.GetX509Certificate();

            // An endpoint bound to any address is reached through loopback, a specific one through
            // its own address. The CA certificate goes as UTF-8 PEM bytes.
            var address = bindPoint.EndPoint.Address;
            return new HookableApplicationRunOptions(
                Encoding.UTF8.GetBytes(caCertificate.ExportCertificatePem()),
                address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) ? IPAddress.Loopback : address,
                bindPoint.EndPoint.Port) {
                // Null when no variables are stored or the stored JSON is unreadable.
                CustomEnvironmentVariables = GetCustomEnvironmentVariables()
            };
        }

        /// <summary>
        /// A missing key and an empty string both yield null. For example, {"A":"1"} yields a
        /// dictionary mapping A to 1.
        /// </summary>
        internal Dictionary<string, string>? GetCustomEnvironmentVariables()
        {
            if (!_uiSettingHolder.TryGet(CustomEnvVarsKey, out var json) || string.IsNullOrEmpty(json))
            {
                return null;
            }

            // A stored JSON null literal deserializes to null. Any exception, such as one from
            // malformed JSON or non-string values, also yields null.
            try {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            }
            catch {
                return null;
            }
        }
    }
}
