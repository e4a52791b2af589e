/*
 * Checks the fact lists that board specs in BoardCatalog build, with no content or backend needed.
 */
using WelneLia.Core.Board;
using Xunit;

namespace WelneLia.Tests;

public class BoardSpecTests
{
    [Fact]
    public void TwoTableBoardPractisesEachFactOfItsTablesOnce()
    {
        var facts = BoardCatalog.Boards.Single(b => b.Id == "board1").BuildFacts();

        // Twenty-two distinct facts, each stored with the smaller factor first so no pair appears
        // twice. Every fact involves the 2 or the 5 table. 2×2 is included but 5×5 is not.
        Assert.Equal(22, facts.Count);
        Assert.Equal(facts.Count, facts.Distinct().Count());
        Assert.All(facts, f => Assert.True(f.FactorA <= f.FactorB));
        Assert.All(facts, f => Assert.True(f.FactorA is 2 or 5 || f.FactorB is 2 or 5));
        Assert.Contains((2, 2), facts);
        Assert.DoesNotContain((5, 5), facts);
    }

    [Fact]
    public void MixedBoardPractisesTheTwelvesAndOneFactFromOtherTables()
    {
        var facts = BoardCatalog.Boards.Single(b => b.Subtitle == "Mixed Tables").BuildFacts();

        // The mixed board opens with 1×12 through 12×12 in order. Every later fact uses a factor
        // from 2 to 11 as its second factor.
        Assert.Equal(Enumerable.Range(1, 12).Select(n => (n, 12)), facts.Take(12));
        Assert.Equal(facts.Count, facts.Distinct().Count());
        Assert.All(facts.Skip(12), f => Assert.InRange(f.FactorB, 2, 11));
        // The board at index 5 must build the very same list, which also shows that BuildFacts
        // gives the same order on each call.
        Assert.Equal(facts, BoardCatalog.Boards[5].BuildFacts());
    }
}
