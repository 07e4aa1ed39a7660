// Stand-in for the Windows Runtime's Windows.Foundation and Windows.Foundation.Collections where there is
// no Windows Runtime: the event handler type and the value set.
using System.Collections.Generic;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}
