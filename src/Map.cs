/*
 * Turns a map given as text rows into a grid of Tile objects. Each string in Content is one row
 * (the y coordinate) and each character in it is a column (the x coordinate). Teleports holds
 * pairs of linked tiles, which Solver.Heuristic reads to score routes that pass through them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace GhostlyAi {
    public class Map {
        public List<string> Content { get; set; }
        public Tile[,] TileMap { get; set; }
        public int Height { get; set; }
        public int Pelletsleft { get; set; }
        public ConcurrentBag<Tuple<Tile, Tile>> Teleports = new ConcurrentBag<Tuple<Tile, Tile>>();
        public int Width { get; set; }

        /// <summary>
        /// Builds a fresh [Width, Height] array indexed [column, row]. Content must have at most
        /// Height rows, each at most Width characters long. Five characters map to tile types, and
        /// any other character leaves that cell null.
        /// </summary>
        public Tile[,] GetTileMap() {
            Tile[,] result = new Tile[Width, Height];
            for (int i = 0; i < Content.Count; i++) {
                string s = Content[i];
                for (int j = 0; j < s.Length; j++) {
                    switch (s[j]) {
                        case '_':
                            result[j, i] = new Tile { X = j, Y = i, TileType = TileType.Floor };
                            break;
                        case '|':
                            result[j, i] = new Tile { X = j, Y = i, TileType = TileType.Wall };
                            break;
                        case '-':
                            result[j, i] = new Tile { X = j, Y = i, TileType = TileType.Door };
                            break;
                        case '.':
                            result[j, i] = new Tile { X = j, Y = i, TileType = TileType.Pellet };
                            break;
                        case 'o':
                            result[j, i] = new Tile { X = j, Y = i, TileType = TileType.SuperPellet };
                            break;
                        default:
                            break;
                    }
                }
            }
            return result;
        }
    }
}
