/*
 * Flags choosing which parts of a node to include. Composite members add bits: Values = 3,
 * FunctionalBlockLibrary = 12 and FullNode = 0x3F, which leaves out the three template bits.
 */
using System;

namespace MinoVel.Entities.Common
{
    [Flags]
    public enum ENodeContent
    {
        None = 0,
        Map = 1,
        Values = Map | 2,
        FunctionalBlock = 4,
        FunctionalBlockLibrary = FunctionalBlock | 8,
        Presentations = 0x10,
        Security = 0x20,
        FullNode = Map | Values | FunctionalBlockLibrary | Presentations | Security,
        NodeTemplate = 0x40,
        FbTemplate = 0x80,
        PresTemplate = 0x100
    }
}
