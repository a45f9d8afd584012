/*
 * Tree request item with no parameters; the base always generates its Id.
 */
namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class AllNodeTmpl : TreeRequestItemBase
    {
        public AllNodeTmpl() : base(null)
        {
        }
    }
}
