/*
 * An immutable name, version and licence record for one third-party component, read from JSON
 * through its constructor.
 */
using System.Text.Json.Serialization;

namespace Draretix.Desktop.Services.ThridParty
{
    public class ThirdPartyItem
    {
        /// <summary>
        /// System.Text.Json matches the constructor parameters to the JSON properties by name,
        /// which is what sets these get-only properties.
        /// </summary>
        [JsonConstructor]
        public ThirdPartyItem(string name, string version, string licenseShort, string flatLicense, string licenseUrl)
        {
            Name = name;
            Version = version;
            LicenseShort = licenseShort;
            FlatLicense = flatLicense;
            LicenseUrl = licenseUrl;
        }

        public string Name { get; }

        public string Version { get; }

        public string LicenseShort { get; }

        public string FlatLicense { get; }

        public string LicenseUrl { get; }
    }
}
