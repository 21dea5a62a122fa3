/*
 * Groups per-user UI settings, starting with a non-null StartupWizardSettings instance.
 */
using Draretix.Desktop.Services.Wizards;

namespace Draretix.Desktop.Services.Wizards
{
    public class UiUserSetting
    {
        public StartupWizardSettings StartupWizardSettings { get; set; } = new();
    }
}
