/*
 * Immutable holder of five strings, named as base64 and hex renderings, each set once by the
 * constructor. The colon-separated uppercase hex parameter comes before the lowercase and
 * uppercase plain hex parameters, so positional arguments must follow that order.
 */
using Reinforced.Typings.Attributes;
using Draretix.Desktop.Services.Wizards;

namespace Draretix.Desktop.Services.Wizards
{
    public class SslPinningInfo
    {
        public SslPinningInfo(string base64, string base64WithPrefix, 
            string hexUppercaseColons,string hexLowercase, string hexUppercase)
        {
            Base64 = base64;
            Base64WithPrefix = base64WithPrefix;
            HexUppercaseColons = hexUppercaseColons;
            HexLowercase = hexLowercase;
            HexUppercase = hexUppercase;
        }
        
        public string Base64 { get; }

        public string Base64WithPrefix { get; }

        public string HexUppercaseColons { get; }

        public string HexLowercase { get; }

        public string HexUppercase { get; }
    }
}
