namespace WelneLia.Core.Board;

/// <summary>
/// Id names the board file Content/Boards/{Id}.json and is the key progress stores unlocks by. A
/// board with two tables practises their facts; any other board gets the mixed set.
/// </summary>
public record BoardSpec(string Id, string Title, string Subtitle, int[] TableNumbers,
    bool IsAvailable = true, bool UseFullBoardBackground = false)
{
    public List<(int FactorA, int FactorB)> BuildFacts() => TableNumbers.Length == 2
        ? FactPairs.BuildUniqueFacts(TableNumbers[0], TableNumbers[1])
        : FactPairs.BuildMixedFacts();
}

/// <summary>
/// Boards in grid order, three to a row; only available boards have a board file.
/// </summary>
public static class BoardCatalog
{
    public static readonly IReadOnlyList<BoardSpec> Boards = new List<BoardSpec>
    {
        new("board1", "Kestrel System", "2 & 5 Tables",   [2, 5]),
        new("board2", "Orion System",   "3 & 4 Tables",   [3, 4]),
        new("board3", "Vega System",    "6 & 7 Tables",   [6, 7], UseFullBoardBackground: true),
        new("board4", "Lyra System",    "8 & 9 Tables",   [8, 9], IsAvailable: false),
        new("board5", "Draco System",   "10 & 11 Tables", [10, 11], IsAvailable: false),
        new("board6", "Nova System",    "Mixed Tables",   [12], IsAvailable: false),
    };
}
