// Stand-in for Microsoft.Azure.ActiveDirectory.GraphClient.Extensions (Azure AD Graph client library,
// not served): IPagedCollection and the queryable entity set. Only the members the product calls.
// Where takes member comparisons as the service's $filter did; string comparisons ignore case, as the
// service's did. Results come in pages of 100, the service's default page size.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Microsoft.Azure.ActiveDirectory.GraphClient.Extensions
{
    public interface IPagedCollection<TElement>
    {
        IReadOnlyList<TElement> CurrentPage { get; }
        bool MorePagesAvailable { get; }
        Task<IPagedCollection<TElement>> GetNextPageAsync();
    }

    internal class PagedCollection<TElement> : IPagedCollection<TElement>
    {
        private const int PageSize = 100;
        private readonly IReadOnlyList<TElement> all;
        private readonly int start;

        internal PagedCollection(IReadOnlyList<TElement> all, int start)
        {
            this.all = all;
            this.start = start;
        }

        public IReadOnlyList<TElement> CurrentPage => all.Skip(start).Take(PageSize).ToList();

        public bool MorePagesAvailable => start + PageSize < all.Count;

        /// <summary>Null after the last page, as in the real client.</summary>
        public Task<IPagedCollection<TElement>> GetNextPageAsync() =>
            Task.FromResult<IPagedCollection<TElement>>(MorePagesAvailable ? new PagedCollection<TElement>(all, start + PageSize) : null);
    }

    public class ReadOnlyQueryableSet<TSource>
    {
        private readonly ActiveDirectoryClient client;
        private readonly Func<IEnumerable<TSource>> source;

        internal ReadOnlyQueryableSet(ActiveDirectoryClient client, Func<IEnumerable<TSource>> source)
        {
            this.client = client;
            this.source = source;
        }

        public ReadOnlyQueryableSet<TSource> Where(Expression<Func<TSource, bool>> predicate)
        {
            var test = ((Expression<Func<TSource, bool>>)new IgnoreCaseRewriter().Visit(predicate)).Compile();
            return new ReadOnlyQueryableSet<TSource>(client, () => source().Where(test));
        }

        public async Task<IPagedCollection<TSource>> ExecuteAsync()
        {
            await client.AuthorizeAsync();
            return new PagedCollection<TSource>(source().ToList(), 0);
        }

        /// <summary>The first match, or null when nothing matches.</summary>
        public async Task<TSource> ExecuteSingleAsync()
        {
            await client.AuthorizeAsync();
            return source().FirstOrDefault();
        }

        private class IgnoreCaseRewriter : ExpressionVisitor
        {
            private static readonly System.Reflection.MethodInfo equals =
                typeof(string).GetMethod(nameof(string.Equals), new[] { typeof(string), typeof(string), typeof(StringComparison) });

            protected override Expression VisitBinary(BinaryExpression node)
            {
                if (node.Left.Type != typeof(string) || (node.NodeType != ExpressionType.Equal && node.NodeType != ExpressionType.NotEqual))
                    return base.VisitBinary(node);
                Expression same = Expression.Call(equals, Visit(node.Left), Visit(node.Right), Expression.Constant(StringComparison.OrdinalIgnoreCase));
                return node.NodeType == ExpressionType.Equal ? same : Expression.Not(same);
            }
        }
    }
}
