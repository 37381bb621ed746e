// The plugin starts once per game (test process), so the test that unloads it runs after all others.
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("UnloadLast", "Hearthwright.Tests")]

public sealed class UnloadLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
        testCollections.OrderBy(c => c.DisplayName.EndsWith(nameof(CompanionTests)));
}
