/*
 * Serves read-only HTTP GET endpoints under api/action that give a client the option lists it
 * needs to build rule actions. Each method builds its answer on its own from enum values, static
 * mappings or the injected template manager, so the endpoints share no state and need no call
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Draretix.Clients.Mock;
using Draretix.Clients.Ssl;
using Draretix.Core;
using Draretix.Desktop.Services.Rules;
using Draretix.Desktop.Ui.ViewModels;
using Draretix.Rules;
using Draretix.Rules.Actions;
using Draretix.Rules.Filters;
using Microsoft.AspNetCore.Mvc;

namespace Draretix.Desktop.Ui.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ActionController : ControllerBase
    {
        /// <summary>
        /// The template manager is resolved from services per request; an unknown type kind yields
        /// 404 rather than an empty description.
        /// </summary>
        [HttpGet("description/{typeKind}")]
        public ActionResult<DescriptionInfo> GetFilterDescription(string typeKind,
            [FromServices] ActionTemplateManager templateManager)
        {
            if (templateManager.TryGetDescription(typeKind, out var description))
                return new DescriptionInfo(description);

            return NotFound();
        }

        /// <summary>
        /// Get following properties to create a MockedResponse action
        /// - BodyType list | MockedResponse.Type
        /// - Content loading types (excluding Unknown) | MockedResponse.ContentFileType
        /// </summary>
        [HttpGet("properties/mocked-response")]
        public ActionResult<MockedResponseProperties> GetMockedResponseProperties()
        {
            // Enum names are returned as strings in declaration order; Unknown is dropped from the
            // loading types so the client cannot offer it.
            var bodyTypes = Enum.GetValues<BodyType>().Select(s => s.ToString()).ToList();
            var loadingBodyTypes = Enum.GetValues<BodyContentLoadingType>()
                .Where(r => r != BodyContentLoadingType.Unknown)
                .Select(s => s.ToString()).ToList();

            return new MockedResponseProperties(bodyTypes, loadingBodyTypes);
        }

        [HttpGet("properties/set-variable")]
        public ActionResult<SetVariableProperties> GetSetVariableProperties()
        {
            // CopySibling and OutOfScope are left out of the scopes offered for a set-variable
            // action, and every other FilterScope value is listed.
            var skippedScopes = new HashSet<FilterScope>()
            {
                FilterScope.CopySibling,
                FilterScope.OutOfScope,
            };
            
            var scopes = Enum.GetValues<FilterScope>()
                .Where(r => !skippedScopes.Contains(r))
                .Select(s => s.ToString()).ToList();

            return new SetVariableProperties(scopes);
        }

        [HttpGet("properties/user-agent")]
        public ActionResult<List<UserAgentProfile>> GetUserAgentProfiles()
        {
            // Each key/value pair of the default mapping becomes one profile, sorted by name
            // ignoring case, so "chrome" and "Chrome" sort as equal.
            return SetUserAgentActionMapping.Default.Map
                .Select(s => new UserAgentProfile(s.Key, s.Value))
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        [HttpGet("properties/impersonate-profiles")]
        public ActionResult<List<ImpersonateDataProfile>> GetImpersonateProfiles()
        {
            // Sorted by name, then highest version first, then platform; the flat name fills both
            // fields of each profile.
            return ImpersonateConfigurationManager.Instance.GetConfigurations()
                .OrderBy(s => s.Item1.Name)
                .ThenByDescending(s => s.Item1.VersionAsVersion)
                .ThenBy(s => s.Item1.Platform)
                .Select(c => new ImpersonateDataProfile(c.Item1.ToFlatName(), c.Item1.ToFlatName()))
                .ToList();
        }

        [HttpGet("properties/dns-over-https-config")]
        public ActionResult<List<DnsOverHttpsConfig>> GetDnsOverHttpsConfigurations()
        {
            // A fixed two-entry list, with each entry using the same string for both constructor
            // arguments.
            var result =  new List<DnsOverHttpsConfig>()
            {
                new DnsOverHttpsConfig("GOOGLE", "GOOGLE"),
                new DnsOverHttpsConfig("CLOUDFLARE", "CLOUDFLARE"),
            };

            return result;
        }
    }
}
