/*
 * Checks path search on maps built from rows of text, the order in which PriorityQueue pops nodes,
 * also after one node's F is lowered, and how GetTileMap indexes its tiles.
 */
using System.Drawing;
using System.Linq;
using SettlersEngine;
using Xunit;

namespace GhostlyAi.Tests
{
    public class PlanningTests
    {
        /// <summary>
        /// Width is taken from the first row only, so every row should be as long as the first.
        /// </summary>
        private static Map Map(params string[] rows)
        {
            return new Map { Content = rows.ToList(), Width = rows[0].Length, Height = rows.Length };
        }

        [Fact]
        public void SearchPrefersPelletsWrapsAtTheEdgesAndFindsNoPathToAWalledOffTile()
        {
            var map = Map(
                "||||||||",
                "|______|",
                "|......|",
                "||||||||",
                "________",
                "||||||||",
                "|_|_||||");
            var gamestate = new Gamestate { Map = map, You = new Player() };
            var solver = new Solver<Tile, Gamestate>(map.GetTileMap());

            // Rows 1 and 2 both join (1,1) and (5,1); the path is expected to begin with the step
            // down into the pellets at (1,2), so the start tile is not in it.
            var overPellets = solver.Search(new Point(1, 1), new Point(5, 1), gamestate);
            Assert.Equal(new Point(1, 2), new Point(overPellets.First().X, overPellets.First().Y));
            Assert.Equal(new Point(5, 1), new Point(overPellets.Last().X, overPellets.Last().Y));

            // Row 4 is open from end to end, so going left through x 0 and across the edge to 7
            // and 6 takes three steps, against five to the right.
            var acrossTheEdge = solver.Search(new Point(1, 4), new Point(6, 4), gamestate);
            Assert.Equal(new[] { 0, 7, 6 }, acrossTheEdge.Select(t => t.X));

            // (3,6) has walls to its left, right and above, and below it the map wraps to row 0,
            // which is all wall, so null is expected.
            Assert.Null(solver.Search(new Point(1, 1), new Point(3, 6), gamestate));

            // The plain SpatialAStar is expected to wrap too: one step left from x 0 reaches 7.
            var plain = new SpatialAStar<Tile, Gamestate>(map.GetTileMap());
            Assert.Equal(new[] { 7, 6 }, plain.Search(new Point(0, 4), new Point(6, 4), gamestate).Select(t => t.X));
        }

        [Fact]
        public void PriorityQueuePopsInAscendingOrderOfFAlsoAfterAnUpdate()
        {
            var queue = new PriorityQueue<SpatialAStar<Tile, Gamestate>.PathNode>(
                new SpatialAStar<Tile, Gamestate>.PathNode(0, 0, null));
            var nodes = new[] { 5, 3, 8, 1, 9, 2, 7, 4, 6 }
                .Select(f => new SpatialAStar<Tile, Gamestate>.PathNode(0, 0, null) { F = f }).ToList();
            nodes.ForEach(n => queue.Push(n));

            var popped = Enumerable.Range(0, 9).Select(i => queue.Pop().F).ToList();

            Assert.Equal(new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, popped);

            // The emptied queue is filled again with the same nodes; nodes[4] had F 9, so once it
            // is lowered to 2.5, 9 is gone from the order and 2.5 comes between 2 and 3.
            nodes.ForEach(n => queue.Push(n));
            nodes[4].F = 2.5;
            queue.Update(nodes[4]);

            popped = Enumerable.Range(0, 9).Select(i => queue.Pop().F).ToList();

            Assert.Equal(new[] { 1, 2, 2.5, 3, 4, 5, 6, 7, 8 }, popped);
        }

        [Fact]
        public void GetTileMapLaysTilesOutByColumnThenRow()
        {
            // The first index is the column: GetLength(0) is the row width 3, and tiles[x, y] is
            // row y at x.
            var tiles = Map("|._", "o-|").GetTileMap();

            Assert.Equal(3, tiles.GetLength(0));
            Assert.Equal(TileType.Pellet, tiles[1, 0].TileType);
            Assert.Equal(TileType.SuperPellet, tiles[0, 1].TileType);
            Assert.Equal(TileType.Door, tiles[1, 1].TileType);
            Assert.Equal(new Point(2, 1), new Point(tiles[2, 1].X, tiles[2, 1].Y));
        }
    }
}
