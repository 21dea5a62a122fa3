/*
 * Startup wizard options with a single flag, NoCertificateInstallExplicit, which stays false until
 * set.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Reinforced.Typings.Attributes;

namespace Draretix.Desktop.Services.Wizards
{
    public class StartupWizardSettings
    {
        public bool NoCertificateInstallExplicit { get; set; }
    }
}
