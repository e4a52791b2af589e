/*
 * Starts the real Game1 and runs one frame, so content built by the pipeline gets loaded, then
 * inspects the boards it produces. This needs a display. Each available board spec is loaded
 * through BoardDesignLoader and checked against the facts it is meant to practise.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core;
using WelneLia.Core.Board;
using Xunit;

namespace WelneLia.Tests;

/// <summary>Runs the real game on a display (Xvfb in CI) with the content the pipeline built.</summary>
public class ContentTests
{
    [Fact]
    public void GameStartsAndDrawsAThumbnailForEachAvailableBoard()
    {
        using var game = new Game1();
        game.RunOneFrame();

        // The thumbnails are a private field, read through reflection.
        var thumbnails = (Texture2D[])typeof(Game1)
            .GetField("_boardThumbnails", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(game)!;
        // Compared position by position: a thumbnail exists exactly for the boards marked
        // available and is null for the rest.
        Assert.Equal(BoardCatalog.Boards.Select(b => b.IsAvailable), thumbnails.Select(t => t != null));
    }

    [Fact]
    public void EachAvailableBoardLoadsFromStartToFinishWithItsFacts()
    {
        using var game = new Game1();
        game.RunOneFrame();

        foreach (var spec in BoardCatalog.Boards.Where(b => b.IsAvailable))
        {
            var loaded = BoardDesignLoader.LoadBoard(game.Content, spec);
            var tiles = loaded.Board.Tiles;
            // Every board has 28 tiles, with Start first, Finish last and neither anywhere else.
            Assert.Equal(28, tiles.Count);
            Assert.Equal(TileType.Start, tiles[0].Type);
            Assert.Equal(TileType.Finish, tiles[^1].Type);
            Assert.DoesNotContain(tiles.Skip(1).SkipLast(1), t => t.Type is TileType.Start or TileType.Finish);

            var factTiles = tiles.Where(t => t.Type is TileType.Question or TileType.Stranded).ToList();
            // Question and Stranded tiles together must carry exactly the spec's facts, duplicates
            // included. Both sides are sorted, so tile order does not matter.
            Assert.Equal(spec.BuildFacts().Order(), factTiles.Select(t => (t.FactorA, t.FactorB)).Order());
            // A full-board background covers the system bounds. Otherwise no background rectangle
            // is set.
            Assert.Equal(spec.UseFullBoardBackground ? loaded.SystemBounds : null, loaded.BackgroundWorldRect);

            if (spec.Id == "board2")
            {
                // No tileOrder: each tile is the nearest to the one before among those still left.
                var at = Enumerable.Range(0, tiles.Count).Select(loaded.Layout.TileCenter).ToList();
                // A greedy nearest-neighbour check. For each middle tile i, the step from tile i-1
                // may be no longer than the distance from i-1 to any later middle tile. Finish is
                // left out of j, so it stays last whatever its distance.
                for (int i = 1; i < tiles.Count - 1; i++)
                    for (int j = i + 1; j < tiles.Count - 1; j++)
                        Assert.True(Vector2.Distance(at[i - 1], at[i]) <= Vector2.Distance(at[i - 1], at[j]));
            }
        }
    }
}
