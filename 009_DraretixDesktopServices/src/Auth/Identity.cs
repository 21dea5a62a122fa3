/*
 * Mutable model of the signed-in state, rebuilt by the identity manager on each change. The
 * authentication token is left out of JSON serialization, and token validity is derived from it
 * being non-null.
 */
using System.Text.Json.Serialization;

namespace Draretix.Desktop.Services.Auth
{
    public class Identity
    {
        public string? PendingEphemeralKey { get; set; }

        [JsonIgnore]
        public string? DesktopAuthenticationToken { get; set; }

        public bool DesktopAuthenticationTokenValid => DesktopAuthenticationToken != null;

        public bool CertificateValid { get; set; }

        public string? ProductName { get; set; }

        public Draretix.Desktop.Services.Auth.Models.UserInfo? UserInfo { get; set; }

        public bool WaitState { get; set; }

        public bool ForgivePeriod { get; set; }

        public bool CommunityHeaderActive { get; set; }

        public DateTime? HeaderFreeUntil { get; set; }


        public bool? ValidatingCertificate {
            get;
            set;
        } = false;
    }
}
