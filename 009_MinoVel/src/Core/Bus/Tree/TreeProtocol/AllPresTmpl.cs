/*
 * Parameterless tree request item; its Id is always a fresh GUID string.
 */
namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class AllPresTmpl : TreeRequestItemBase
    {
        public AllPresTmpl() : base(null)
        {
        }
    }
}
