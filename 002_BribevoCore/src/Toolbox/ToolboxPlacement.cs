/*
 * Toolbox items are either Pinned (0) or Scroll (1).
 */
using System.Runtime.Serialization.Json;

namespace Bribevo.Core.Toolbox
{
    public enum ToolboxPlacement
    {
        Pinned,

        Scroll
    }
}
