/*
 * Holds the rules to export; the list may be null.
 */
using System.Collections.Generic;
using Draretix.Rules;

namespace Draretix.Desktop.Services.Rules
{
    public class RuleExportSetting
    {
        public List<Rule>? Rules { get; set; }
    }
}
