/*
 * Parameterless tree request item whose Id is always a newly generated GUID.
 */
namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class AllFbTmpl : TreeRequestItemBase
    {
        public AllFbTmpl() : base(null)
        {
        }
    }
}
