/*
 * Builds multiplication facts stored smaller factor first, so a×b and b×a count as one fact:
 * either every fact of two tables, or the 12 table plus seeded picks from tables 2 to 11.
 */
namespace WelneLia.Core.Board;

internal static class FactPairs
{
    public static List<(int FactorA, int FactorB)> BuildUniqueFacts(int tableA, int tableB)
    {
        var unique = new HashSet<(int FactorA, int FactorB)>();
        var flat = new List<(int FactorA, int FactorB)>();

        foreach (var number in new[] { tableA, tableB })
        {
            foreach (var other in Enumerable.Range(1, 12))
            {
                // Ordering the pair lets the set reject swapped repeats: tables 2 and 5 give 12
                // facts, then 11 new ones, because (2,5) repeats.
                var fact = (Math.Min(other, number), Math.Max(other, number));
                if (unique.Add(fact))
                    flat.Add(fact);
            }
        }

        var last = Math.Max(tableA, tableB);
        // Dropping the larger table's square leaves 22 facts in that example.
        flat.Remove((last, last));
        return flat;
    }

    public static List<(int FactorA, int FactorB)> BuildMixedFacts()
    {
        var flat = new List<(int FactorA, int FactorB)>();
        for (var number = 1; number <= 12; number++)
            flat.Add((Math.Min(number, 12), Math.Max(number, 12)));

        var tables = Enumerable.Range(2, 10).ToList();
        Shuffle(tables, new Random(602));

        var unique = new HashSet<(int FactorA, int FactorB)>(flat);
        var rng = new Random(602);

        // Each of tables 2 to 11 adds at most one fact, which caps the list at 22. A table whose
        // twelve draws all repeat adds none.
        foreach (var table in tables)
        {
            if (flat.Count >= 22)
                break;

            for (var candidate = 0; candidate < 12; candidate++)
            {
                var number = rng.Next(1, 13);
                var fact = (Math.Min(number, table), Math.Max(number, table));
                if (!unique.Add(fact))
                    continue;

                flat.Add(fact);
                break;
            }
        }

        return flat;
    }

    private static void Shuffle<T>(IList<T> list, Random random)
    {
        for (var index = list.Count - 1; index > 0; index--)
        {
            // Fisher–Yates: each position swaps with a random one at or below it.
            var swapIndex = random.Next(index + 1);
            (list[index], list[swapIndex]) = (list[swapIndex], list[index]);
        }
    }
}
