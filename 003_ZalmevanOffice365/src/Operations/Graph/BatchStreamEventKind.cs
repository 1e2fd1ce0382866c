/*
 * Three event kinds mark the start of a sub-response, an item, and its end.
 */
using Microsoft.Graph;
using Microsoft.Graph.Sites.Item.Lists;

namespace Zalmevan.Office365.Operations.Graph
{
    public enum BatchStreamEventKind
    {
        SubResponseStart,
        Item,
        SubResponseEnd
    }
}
