// Replacement of Rotorz's ReorderableListFlags (outside code, not served by any registry): the one
// member src/ names.
using System;

namespace Rotorz.Games.Collections
{
    [Flags]
    public enum ReorderableListFlags
    {
        None = 0
    }
}
