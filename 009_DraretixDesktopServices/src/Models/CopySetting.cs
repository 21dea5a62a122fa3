/*
 * Copy options whose MaxLength defaults to 1,048,576 (1,024 × 1,024), alongside flags for
 * enforcing that limit and for in-memory copying.
 */
using Reinforced.Typings.Attributes;

namespace Draretix.Desktop.Services.Models
{
    public class CopySetting
    {
        public long MaxLength { get; set; } = 1_024 * 1_024;

        public bool LimitMaxSize { get; set; }

        public bool InMemoryCopy { get; set; }
    }
}
