/*
 * Adds a typed Data payload to a browse tree node. The two-argument constructor stores default(T),
 * and DoClear, overriding the base hook, resets Data to default(T).
 */
namespace MinoVel.OPCDA_
{
    using System.Diagnostics;

    [DebuggerDisplay("{BrowsePath}/{Name} [{Count}] = {Data}")]
    public class BrowseElement<T> : BrowseElement
    {
        public BrowseElement(BrowseElement parent, string name)
            : this(parent, name, default(T))
        {
        }

        public BrowseElement(BrowseElement parent, string name, T data)
            : base(parent, name)
        {
            this.Data = data;
        }

        public T Data { get; private set; }

        protected override void DoClear()
        {
            this.Data = default(T);
        }
    }
}
