using System.Collections.Generic;
using MessagePack;
using MessagePack.Resolvers;
using Xunit;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Tests.Caching
{
    public class PersistentCacheTests
    {
        // An entry written with the library's MessagePack resolver reads back with the stored JSON value and type as
        // they were.
        [Fact]
        public void EntryReadsBackWithItsStoredValue()
        {
            var resolver = (IFormatterResolver)typeof(PersistentCache).Assembly.GetType("MessagePack.GeneratedMessagePackResolver").GetField("Instance").GetValue(null);
            var options = MessagePackSerializerOptions.Standard.WithResolver(CompositeResolver.Create(resolver, StandardResolver.Instance));
            var entry = new PersistentCache { key = "tenant-count", value = "{\"a\":1}", type = typeof(Dictionary<string, int>).AssemblyQualifiedName };

            var read = MessagePackSerializer.Deserialize<PersistentCache>(MessagePackSerializer.Serialize(entry, options), options);

            Assert.Equal(entry.value, read.value);
            Assert.Equal(entry.type, read.type);
        }
    }
}
