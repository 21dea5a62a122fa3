/*
 * Holds one third-party component's name, version and license details as read-only values, which
 * System.Text.Json fills through the marked constructor.
 */
using System.Text.Json.Serialization;

namespace Draretix.Desktop.Services.ThridParty
{
    public class ThirdPartyItem
    {
        /// <summary>
        /// The properties have no setters, so the deserializer must pass the JSON values in through
        /// these parameters, which it matches to properties by name.
        /// </summary>
        [JsonConstructor]
        public ThirdPartyItem(string name, string version, string licenseShort, string flatLicense, string licenseUrl)
        {
            Name         = name;
            Version      = version;
            FlatLicense  = flatLicense;
            LicenseUrl   = licenseUrl;
            LicenseShort = licenseShort;
        }

        public string Name         { get; }
        public string Version      { get; }
        public string LicenseShort { get; }
        public string FlatLicense  { get; }
        public string LicenseUrl   { get; }
    }
}
