/*
 * Wraps the list of rules to export.
 */
using System.Collections.Generic;


namespace Draretix.Desktop.Services.Rules;

public class RuleExportSetting
{
    public List<Draretix.Rules.Rule> Rules { get; set; }
}
