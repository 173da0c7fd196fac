/*
 * Plays a grid game as a TCP client: after sending its name it reads one JSON message per line,
 * and on each state update it rebuilds the tile map, stamps opponents onto it and picks a move,
 * which it writes back as UP, DOWN, LEFT or RIGHT. Moves come from searches with the solver in
 * _aStar. Goals are pellet and super-pellet tiles, scored by the end tile's Points against its G
 * and dropped when an opponent gets there sooner. A planned path is kept between updates in
 * _target and replanned when it is short or no longer valid. On the first update of a round a
 * background thread looks for open cell pairs on opposite map edges that act as tunnels, and the
 * goal scan follows them. A stopwatch restarted on each update limits the search work to roughly
 * 80 to 90 ms.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using System.Threading;
using System.Drawing;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace GhostlyAi
{
    class Torroza
    {
        /// <summary>
        /// The connection stream: Start reads from it through a StreamReader, and Write sends
        /// commands on it.
        /// </summary>
        private NetworkStream _writer;
        /// <summary>
        /// Single solver reused for every main-thread search; Start points its SearchSpace at the
        /// new map on each update before any search runs.
        /// </summary>
        private Solver<Tile, Gamestate> _aStar;
        /// <summary>
        /// Rebuilt from the server's map on each state update, with opponent cells overwritten as
        /// TileType.Player; indexed [x, y], so GetLength(0) is the width and GetLength(1) the
        /// height.
        /// </summary>
        private Tile[,] _map;
        /// <summary>
        /// Counts state updates since the round began; the value 0 marks the first update, which
        /// starts the teleport scan.
        /// </summary>
        private int _tick = 0;
        /// <summary>
        /// The planned path: its first element is the next step and its last element is the goal
        /// tile. It is null after a round starts and is emptied once a one-tile goal is reached.
        /// </summary>
        private List<Tile> _target;
        /// <summary>
        /// A new path is planned whenever the stored path has fewer than this many tiles left, or
        /// IsValid rejects it.
        /// </summary>
        private const int Recalcpath = 6;
        /// <summary>
        /// Holds one entry per state update, the latest being the current cell, so index Count-2 is
        /// the previous cell; GoTo reads the last three entries to detect back-and-forth stepping.
        /// </summary>
        private readonly List<Point> _lastPos = new List<Point>();
        /// <summary>
        /// Restarted at the start of each Stateupdate; searches stop early once it passes 80 or 90
        /// ms, and a message is logged when a move took too long.
        /// </summary>
        private readonly Stopwatch _sw = new Stopwatch();
        /// <summary>
        /// Initial half-width of the square window searched for goal tiles; a radius of 8 covers a
        /// 17 by 17 block around the player.
        /// </summary>
        private int _range = 8;
        /// <summary>
        /// Filled by the FindTeleports thread while the main thread enumerates it in
        /// GetHeuristicValues, hence a concurrent bag; FindTeleports replaces the whole bag rather
        /// than clearing it.
        /// </summary>
        private ConcurrentBag<Tuple<Tile, Tile>> _teleports = new ConcurrentBag<Tuple<Tile, Tile>>();
        /// <summary>
        /// Margin in heuristic units: a goal is dropped when an opponent's heuristic to it is lower
        /// than ours by more than this. It is also the candidate count above which
        /// BestPathToTileType prunes candidates lying on a found path.
        /// </summary>
        public const int Hcorrections = 5;

        /// <summary>
        /// Blocking loop for one connection. It returns when the server closes the stream or after
        /// any exception, which is printed before it waits for a key press; the client is closed
        /// either way.
        /// </summary>
        public void Start(string host, int port, string name)
        {
            // The solver starts with no search space; it is given the map on each state update.
            _aStar = new Solver<Tile, Gamestate>(null);
            var client = new TcpClient();
            try
            {
                Console.WriteLine("Connecting: " + host);
                client.Connect(host, port);
                Thread.Sleep(100);
                if (client.Connected)
                {
                    _writer = client.GetStream();
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                    Console.WriteLine("Connected!");
                    // Registers the player name before any message is read.
                    Write("NAME " + name);
                    // ReadLine returns null once the server closes the connection, which ends the loop.
                    string json;
                    while ((json = reader.ReadLine()) != null)
                    {
                        // Only the message type is read here; the stateupdate case parses the same
                        // line again into the full Stateupdate type.
                        var message = JsonConvert.DeserializeObject<JsonMessage>(json);
                        switch (message.Messagetype)
                        {
                            case "welcome":
                                break;
                            case "stateupdate":
                                //update the map according to the server's view of what each tile should be, update the server with commands
                                var stateupdate = JsonConvert.DeserializeObject<Stateupdate>(json);
                                // The order matters below. The position history must hold this
                                // update before GoTo reads it, opponents are stamped on the map
                                // before the solver gets it, and SearchSpace must point at the new
                                // map before Stateupdate searches.
                                _map = stateupdate.Gamestate.Map.GetTileMap();
                                _lastPos.Add(new Point(stateupdate.Gamestate.You.X, stateupdate.Gamestate.You.Y));
                                AddPlayersToMap(_map, stateupdate.Gamestate);
                                // Hands over whichever bag is current at this moment; on a round's
                                // first update FindTeleports then replaces _teleports with a new
                                // bag, so this gamestate keeps the earlier one.
                                stateupdate.Gamestate.Map.Teleports = _teleports;
                                _aStar.SearchSpace = _map;
                                Stateupdate(stateupdate.Gamestate);
                                break;
                            case "dead":
                                break;
                            case "endofround":
                                break;
                            case "startofround":
                                // Clears the per-round state, so the next update counts as tick 0
                                // and a fresh path is planned.
                                _lastPos.Clear();
                                _tick = 0;
                                _target = null;
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                Console.ReadKey();
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// Runs on its own thread and receives the gamestate as an object argument. It first swaps
        /// in an empty bag, so goal scans made during the scan see no tunnels, and then adds each
        /// edge pair once it is confirmed.
        /// </summary>
        private void FindTeleports(object o)
        {
            _teleports = new ConcurrentBag<Tuple<Tile, Tile>>();

            // Uses its own solver over a copy of the map, so its searches work on Tile objects
            // separate from those of the main thread's solver.
            var aStar = new Solver<Tile, Gamestate>(GetMapClone());

            // If the argument is not a Gamestate, the method returns and the bag stays empty.
            if (!(o is Gamestate gamestate)) return;

            var teleports = new List<Tuple<Tile, Tile>>();

            //kanter vertikalt
            for (int i = 0; i < _map.GetLength(0); i++)
            {
                // A column's top and bottom cells must both be Empty, Pellet or SuperPellet to form
                // a pair.
                if (_map[i, 0].TileType == TileType.Empty || _map[i, 0].TileType == TileType.Pellet || _map[i, 0].TileType == TileType.SuperPellet)
                    if (_map[i, _map.GetLength(1) - 1].TileType == TileType.Empty || _map[i, _map.GetLength(1) - 1].TileType == TileType.Pellet || _map[i, _map.GetLength(1) - 1].TileType == TileType.SuperPellet)
                    {
                        // Example: on a map 20 wide and 10 high, column 3 pairs _map[3, 0] with
                        // _map[3, 9].
                        teleports.Add(new Tuple<Tile, Tile>(_map[i, 0], _map[i, _map.GetLength(1) - 1]));
                    }
            }
            //kanter horisontalt
            for (int i = 0; i < _map.GetLength(1); i++)
            {
                if (_map[0, i].TileType == TileType.Empty || _map[0, i].TileType == TileType.Pellet || _map[0, i].TileType == TileType.SuperPellet)
                    if (_map[_map.GetLength(0) - 1, i].TileType == TileType.Empty || _map[_map.GetLength(0) - 1, i].TileType == TileType.Pellet || _map[_map.GetLength(0) - 1, i].TileType == TileType.SuperPellet)
                    {
                        // Row i pairs its leftmost cell _map[0, i] with its rightmost cell in the
                        // same row.
                        teleports.Add(new Tuple<Tile, Tile>(_map[0, i], _map[_map.GetLength(0) - 1, i]));
                    }
            }

            // A pair is kept only if a path exists from the player's position at scan time to its
            // first end; pairs with no such path are discarded.
            foreach (var tele in teleports)
            {
                var plan = aStar.Search(new Point(gamestate.You.X, gamestate.You.Y), new Point(tele.Item1.X, tele.Item1.Y), gamestate);
                if (plan != null)
                    _teleports.Add(tele);
            }
        }

        /// <summary>
        /// Builds new Tile objects holding each cell's type, its F, G and H values, and coordinates
        /// taken from the array indices; no other Tile property is set on the copies.
        /// </summary>
        private Tile[,] GetMapClone()
        {
            var mapClone = new Tile[_map.GetLength(0), _map.GetLength(1)];
            for (int i = 0; i < _map.GetLength(0); i++)
            {
                for (int j = 0; j < _map.GetLength(1); j++)
                {
                    mapClone[i, j] = new Tile {TileType = _map[i, j].TileType, X = i, Y = j, F = _map[i, j].F, G = _map[i, j].G, H = _map[i, j].H};
                }
            }
            return mapClone;
        }

        /// <summary>
        /// Picks this update's move in priority order: a super-pellet path within radius 15, then
        /// the best pellet path (either newly planned or re-searched), then, while the player is
        /// dangerous, the nearest opponent, then the next stored step, and finally a random
        /// direction. Each branch that calls GoTo returns straight after it.
        /// </summary>
        private void Stateupdate(Gamestate gamestate)
        {
            // On the first update the teleport scan starts in the background, and the opponents'
            // Isdangerous flags are cleared on this update's gamestate only, so GoTo's danger
            // check ignores them on that tick.
            if (_tick == 0)
            {
                new Thread(FindTeleports).Start(gamestate);
                foreach (var player in gamestate.Others.Where(p => p.Isdangerous))
                {
                    player.Isdangerous = false;
                }
            }
            
            // A one-tile target that the player already stands on has been reached; clearing it
            // makes the check below plan anew.
            if (_target != null && _target.Count == 1 && _target[0].X == gamestate.You.X && _target[0].Y == gamestate.You.Y) _target.Clear();

            _tick++;

            // Restarted after the tick bookkeeping, so the time budget covers only the searches
            // that follow.
            _sw.Restart();

            var neighbors = new List<Tile>();
            var allNeighbors = new List<Tile>();
            var tilePaths = new List<Tuple<List<Tile>, int>>();

            // Plans anew when there is no target, IsValid rejects it, or fewer than Recalcpath (6)
            // tiles remain; otherwise the existing goal is only re-searched from the new position.
            if (_target == null || !IsValid(gamestate) || _target.Count < Recalcpath)
            {
                // Super pellets take priority over pellets: if a reachable one is found within
                // radius 15, the move is made and the method returns without looking at pellets.
                tilePaths = GetBestPathToTileTypeWhereIclosest(gamestate, 15, TileType.SuperPellet);
                if (tilePaths.Any())
                {
                    var shortesSuperPelletPath = GetShortesBestPath(tilePaths);
                    if (shortesSuperPelletPath.Any())
                    {
                        _target = shortesSuperPelletPath;
                        GoTo(gamestate, shortesSuperPelletPath.ElementAt(0));
                        if (_sw.ElapsedMilliseconds > 99) Console.WriteLine("Hva tok for lang tid?");
                        return;
                    }
                }

                neighbors.Clear();
                allNeighbors.Clear();

                // The pellet window grows from _range by 4, then by 3, by 2, and by 1 on every
                // later pass, giving radii 8, 12, 15, 17, 18, 19 and so on, until a path turns up,
                // 90 ms pass, or the window covers the whole map.
                var range = _range;
                var rangeMinus = 4;
                tilePaths = GetBestPathToTileTypeWhereIclosest(gamestate, range, TileType.Pellet);
                while (tilePaths.Count == 0)
                {
                    if (_sw.ElapsedMilliseconds > 90)
                    {
                        break;
                    }
                    range += rangeMinus;
                    if (rangeMinus > 1)
                    {
                        rangeMinus--;
                    }
                    tilePaths = GetBestPathToTileTypeWhereIclosest(gamestate, range, TileType.Pellet);
                    // The window holds (2r+1) squared cells, and growth stops once that reaches
                    // the map's cell count. Example: on a 28 by 31 map (868 cells), radius 12
                    // gives 625 and the loop goes on, while radius 15 gives 961 and it stops; if
                    // there is still no path, SetTarget picks a goal.
                    if (Math.Min((range * 2 + 1) * (range * 2 + 1), _map.Length) == _map.Length)
                    {
                        if (tilePaths.Count == 0)
                        {
                            SetTarget(gamestate);
                            // tilePaths was empty, so this fallback entry is the only one and
                            // GetShortesPath returns it directly.
                            tilePaths.Add(new Tuple<List<Tile>, int>(_target, 0));
                        }
                        break;
                    }
                }
            }
            else
            {
                // Keeps the current goal but re-searches it from where the player now stands; if
                // the search fails, the old path stays unchanged.
                var plan = _aStar.Search(new Point(gamestate.You.X, gamestate.You.Y),
                    new Point(_target.Last().X, _target.Last().Y), gamestate);
                if (plan != null) _target = plan.ToList();
                if (_target == null || !_target.Any()) SetTarget(gamestate);
                // Score 0 again, making the re-searched target the sole candidate for
                // GetShortesPath.
                tilePaths.Add(new Tuple<List<Tile>, int>(_target, 0));
            }

            if (tilePaths.Any())
            {
                // bestPath can be null when the only entry carried a null target, and empty when
                // the alternative search found nothing; either way this branch does not move.
                var bestPath = GetShortesPath(tilePaths, gamestate);
                if (bestPath != null && bestPath.Any())
                {
                    if (_target != null && _target.Any())
                    {
                        // The current goal is re-searched and compared with the new candidate by
                        // the end tile's Points times 2 divided by its G; the higher ratio wins
                        // and ties go to the new candidate. Example: Points 10 at G 5 gives 4.0,
                        // which beats Points 1 at G 1, giving 2.0.
                        var plan = _aStar.Search(new Point(gamestate.You.X, gamestate.You.Y),
                            new Point(_target.Last().X, _target.Last().Y), gamestate);
                        if (plan != null)
                        {
                            _target = plan.ToList();
                            if ((_target.Last().Points*2.0/_target.Last().G) > (bestPath.Last().Points*2.0/bestPath.Last().G)) bestPath = _target;
                            else _target = bestPath;
                        }
                        else _target = bestPath;
                    }
                    else _target = bestPath;
                    // The first tile is stepped to but not removed here; the next update
                    // re-searches or replans from the new position.
                    GoTo(gamestate, bestPath.ElementAt(0));
                    var tick = _sw.ElapsedMilliseconds;
                    if (tick > 99) Console.WriteLine(_tick + ": " + tick + "Hva tok for lang tid?");
                    return;
                }
            }

            // Heads for the nearest opponent only while the player itself is dangerous; the Player
            // tiles come from AddPlayersToMap.
            if (gamestate.You.Isdangerous)
            {
                var shortestPathToPlayerSquare = GetShortestPathToTileType(gamestate, TileType.Player);
                if (shortestPathToPlayerSquare.Any())
                {
                    var shortesPath = GetShortesPath(shortestPathToPlayerSquare, gamestate);
                    if (shortesPath.Any())
                    {
                        var nextTile = shortesPath.ElementAt(0);
                        GoTo(gamestate, nextTile);
                        if (_sw.ElapsedMilliseconds > 99) Console.WriteLine("Hva tok for lang tid?");
                        return;
                    }
                }
            }

            // Last resort: the stored path is consumed one tile per update, and once it is empty a
            // random direction is sent.
            if (_target != null && _target.Any())
            {
                GoTo(gamestate, _target.ElementAt(0));
                _target.RemoveAt(0);
            }
            else GoRandom();
            if (_sw.ElapsedMilliseconds > 80) Console.WriteLine("Hva tok for lang tid?");
        }

        /// <summary>
        /// Given a dead-end tile blindTile, it checks each dangerous opponent. If that opponent's
        /// path to the player has fewer tiles than twice the player's path to blindTile, the next
        /// step becomes the first neighbour that is neither the planned step nor the previous cell,
        /// and that single tile becomes _target. _lastPos needs at least two entries.
        /// </summary>
        private List<Tile> NewShortesSafePath(Gamestate gamestate, Tile blindTile, List<Tile> shortesSafePath)
        {
            if (gamestate.Others.Any(p => p.Isdangerous))
            {
                var planToExit = _aStar.Search(new Point(gamestate.You.X, gamestate.You.Y),
                    new Point(blindTile.X, blindTile.Y), gamestate);
                if (planToExit != null)
                {
                    foreach (var player in gamestate.Others.Where(p => p.Isdangerous && p.Isdangerous))
                    {
                        var opponentPlan = _aStar.Search(new Point(player.X, player.Y),
                            new Point(gamestate.You.X, gamestate.You.Y), gamestate);
                        if (opponentPlan != null)
                        {
                            // Example: if the path to blindTile has 4 tiles, an opponent path of
                            // under 8 tiles triggers the detour.
                            if (opponentPlan.Count < planToExit.Count*2)
                            {
                                var neighbors = GetNeighbors(gamestate.You.X, gamestate.You.Y);
                                foreach (var tile in neighbors.ToList())
                                {
                                    if (tile.X == shortesSafePath.ElementAt(0).X &&
                                        tile.Y == shortesSafePath.ElementAt(0).Y) neighbors.Remove(tile);
                                    else if (tile.X == _lastPos[_lastPos.Count - 2].X)
                                        if (tile.Y == _lastPos[_lastPos.Count - 2].Y) neighbors.Remove(tile);
                                }
                                if (neighbors.Any())
                                {
                                    var newPlan = new List<Tile>();
                                    if (neighbors.Count == 1)
                                        newPlan.Add(neighbors.First());
                                    else
                                        newPlan.Add(neighbors.First());
                                    _target = newPlan;
                                    shortesSafePath = newPlan;
                                }
                            }
                        }
                    }
                }
            }
            return shortesSafePath;
        }

        /// <summary>
        /// Returns true and sets blindTile when the corridor entered through target's first tile
        /// ends in a dead end. It gives up at once with false if the player's own cell has two or
        /// fewer walkable neighbours, and stops with false at the first cell with two or more
        /// onward exits.
        /// </summary>
        private bool IsBlindGate(List<Tile> target, Gamestate gamestate, out Tile blindTile)
        {
            blindTile = null;
            //der player står
            var last = new Tile {X = gamestate.You.X, Y = gamestate.You.Y};
            var tile = last;
            var neighbors = GetNeighbors(tile.X, tile.Y);
            neighbors = neighbors.Where(n => n.IsWalkable(gamestate)).ToList();
            //Skal ikke finnes første...
            if (neighbors.Count <= 2)
            {
                return false;
            }
            var lastTile = tile;
            tile = target.ElementAt(0);
            // Each pass removes the cell it came from, so one remaining neighbour means a corridor
            // to follow, none means a dead end, and more means a junction. The first pass treats
            // the player's cell as the one it came from.
            while (neighbors.Any())
            {
                neighbors = GetNeighbors(tile.X, tile.Y);
                neighbors = neighbors.Where(n => n.IsWalkable(gamestate)).ToList();
                foreach (var n in neighbors.ToList())
                {
                    if (n.X == lastTile.X && n.Y == lastTile.Y) neighbors.Remove(n);
                }
                if (neighbors.Count == 1)
                {
                    lastTile = tile;
                    tile = neighbors[0];
                }
                else if (neighbors.Count == 0)
                {
                    //Bli blint
                    blindTile = tile;
                    return true;
                }
                else //3 nabor som indikerer at neste ikke er blint
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends one of the four directions with equal chance.
        /// </summary>
        private void GoRandom()
        {
            var random = new Random();
            var motion = random.Next(4);
            switch (motion)
            {
                case 0:
                    Write("UP");
                    break;
                case 1:
                    Write("DOWN");
                    break;
                case 2:
                    Write("LEFT");
                    break;
                case 3:
                    Write("RIGHT");
                    break;
            }
        }

        /// <summary>
        /// Sets _target to a pellet goal. It first tries the best pellet path within radius 15, as
        /// chosen by GetShortesBestPath; if none is found, it scores every pellet on the map and
        /// searches a path to the winner. When nothing is found, _target keeps its earlier value.
        /// </summary>
        private void SetTarget(Gamestate gamestate)
        {
            var range = 15;

            var pelletPaths = GetBestPathToTileTypeWhereIclosest(gamestate, range, TileType.Pellet);
            if (pelletPaths.Any())
            {
                var shortesPath = GetShortesBestPath(pelletPaths);
                if (shortesPath.Any()) _target = shortesPath;
            }
            else
            {
                var tiles = GetTilesOfType(TileType.Pellet);
                // Picks the pellet that maximises our heuristic minus the mean opponent heuristic.
                // With no opponents the sum is 0 and the divisor is held at 1, so the mean is 0.
                double dis = -999;

                Tile closest = null;
                foreach (var tile in tiles)
                {
                    var h = _aStar.Heuristic(new Point(gamestate.You.X, gamestate.You.Y), new Point(tile.X, tile.Y), gamestate);
                    // Example: a heuristic of 10 for the player and of 4 and 8 for two opponents
                    // gives 10 minus 6, a score of 4.
                    var y = gamestate.Others.Sum(player => _aStar.Heuristic(new Point(player.X, player.Y), new Point(tile.X, tile.Y), gamestate));
                    y /= Math.Max(1, gamestate.Others.Count);
                    var x = h - y;
                    if (x > dis)
                    {
                        dis = x;
                        closest = tile;
                    }
                }
                if (closest != null)
                {
                    var shortestPath = _aStar.Search(new Point(gamestate.You.X, gamestate.You.Y),
                    new Point(closest.X, closest.Y), gamestate);
                    if (shortestPath != null) _target = shortestPath.ToList();
                }
            }
        }

        /// <summary>
        /// Scans every cell of the current map.
        /// </summary>
        private List<Tile> GetTilesOfType(TileType tileType)
        {
            return _map.Cast<Tile>().Where(tile => tile.TileType == tileType).ToList();
        }

        /// <summary>
        /// Compares the type stored in the target's last tile with that cell's type in the current
        /// map, so a Pellet that has turned Empty fails. It also rejects the target when an
        /// opponent has a path to the goal shorter than the player's remaining path, which costs
        /// one search per opponent on each update.
        /// </summary>
        private bool IsValid(Gamestate gamestate)
        {
            if (_target == null || !_target.Any()) return false;
            if (_map[_target.Last().X, _target.Last().Y].TileType != _target.Last().TileType) return false;

            foreach (var player in gamestate.Others)
            {
                var other = _aStar.Search(new Point(player.X, player.Y),
                    new Point(_target.Last().X, _target.Last().Y), gamestate);
                // Example: with 7 tiles left, an opponent path of 6 tiles makes the target invalid
                // and Stateupdate plans anew.
                if (other != null && other.Count < _target.Count) return false;
            }
                
            return true;
        }

        /// <summary>
        /// Keeps the candidate paths whose end tile has the lowest F, then those with the fewest
        /// tiles, and returns the first of them. Min needs a non-empty input, so callers check Any
        /// first.
        /// </summary>
        private List<Tile> GetShortesBestPath(List<Tuple<List<Tile>, int>> tilePaths)
        {
            var min = tilePaths.Min(p => p.Item1.Last().F);
            var best = tilePaths.Where(p => p.Item1.Last().F == min).Select(o => o.Item1).ToList();
            var minCount = best.Min(p => p.Count);
            var bestest = best.Where(p => p.Count == minCount).ToList();
            return bestest.Any()
                ? bestest.Count == 1 ? bestest.First() : bestest.First()
                : new List<Tile>();
        }

        /// <summary>
        /// Overwrites each opponent's cell with TileType.Player, so a pellet under an opponent does
        /// not count as a pellet on this update.
        /// </summary>
        private void AddPlayersToMap(Tile[,] map, Gamestate gamestate)
        {
            foreach (var player in gamestate.Others)
            {
                map[player.X, player.Y].TileType = TileType.Player;
            }
        }

        /// <summary>
        /// Turns a chosen tile into a command. It may first swap the tile three ways: away from
        /// danger, out of a back-and-forth loop, or off the player's own cell. It then works out
        /// the direction from the coordinates, with wrap across the edges.
        /// </summary>
        private void GoTo(Gamestate gamestate, Tile nextTile)
        {
            // A player that is not dangerous steers clear of tiles within two grid steps of a
            // dangerous opponent. It takes the first other walkable neighbour in GetNeighbors
            // order, which is left, right, up, down.
            if (!gamestate.You.Isdangerous && !IsSafe(nextTile, 2, gamestate))
            {
                var safeNeighbors = GetNeighbors(gamestate.You.X, gamestate.You.Y)
                    .Where(n => n.IsWalkable(gamestate)).ToList();
                foreach (var tile in safeNeighbors.ToList())
                {
                    if (tile.X == nextTile.X && tile.Y == nextTile.Y) safeNeighbors.Remove(tile);
                }
                if (safeNeighbors.Any())
                {
                    if (safeNeighbors.Count > 1)
                    {
                        nextTile = safeNeighbors.First();
                    }
                    else nextTile = safeNeighbors.First();
                }
            }

            // _lastPos ends with the current cell, so this tests whether the next step returns to
            // the previous cell while the current cell equals the one from two updates back.
            // Example: positions (5,5), (6,5), (5,5) with next tile (6,5) count as a bounce, and a
            // random other walkable neighbour is taken instead.
            if (_lastPos.Count >= 3)
            {
                if (nextTile.X == _lastPos[_lastPos.Count - 2].X)
                    if (nextTile.Y == _lastPos[_lastPos.Count - 2].Y)
                        if (_lastPos[_lastPos.Count - 1].X == _lastPos[_lastPos.Count - 3].X)
                            if (_lastPos[_lastPos.Count - 1].Y == _lastPos[_lastPos.Count - 3].Y)
                            {
                                var neighbors = GetNeighbors(gamestate.You.X, gamestate.You.Y);
                                foreach (var tile in neighbors.ToList())
                                {
                                    if (tile.X == nextTile.X && tile.Y == nextTile.Y) neighbors.Remove(tile);
                                    else if (!tile.IsWalkable(gamestate)) neighbors.Remove(tile);
                                }
                                if (neighbors.Any())
                                {
                                    if (neighbors.Count > 1)
                                    {
                                        var random = new Random();
                                        nextTile = neighbors[random.Next(0, neighbors.Count)];
                                    }
                                    else nextTile = neighbors.First();
                                }
                                // The tile can still be the previous cell only when no other
                                // walkable neighbour existed, and this logs that case.
                                if (nextTile.X == _lastPos[_lastPos.Count - 2].X)
                                    if (nextTile.Y == _lastPos[_lastPos.Count - 2].Y)
                                    {
                                        Console.WriteLine("Tilbake?");
                                    }
                            }
            }
            // If the chosen tile is the player's own cell, a random walkable neighbour replaces it
            // so that a real move is sent.
            if (gamestate.You.X == nextTile.X && gamestate.You.Y == nextTile.Y)
            {
                var neighbors = GetNeighbors(gamestate.You.X, gamestate.You.Y);
                foreach (var tile in neighbors.ToList())
                {
                    if (!tile.IsWalkable(gamestate)) neighbors.Remove(tile);
                }
                if (neighbors.Any())
                {
                    if (neighbors.Count > 1)
                    {
                        var random = new Random();
                        nextTile = neighbors[random.Next(0, neighbors.Count)];
                    }
                    else nextTile = neighbors.First();
                }
            }
            if (!nextTile.IsWalkable(gamestate))
            {
                Console.WriteLine("wtf?");
            }

            // Edges wrap around. A plain step differs by exactly 1; a wrap goes between 0 and the
            // last index, so from Y == 0 a step to the last row crosses the top edge and is UP,
            // and from the last row a step to row 0 is DOWN. The same holds for X.
            if (nextTile.Y == gamestate.You.Y - 1 || (gamestate.You.Y == 0 && nextTile.Y == gamestate.Map.Height - 1))
                Write("UP");
            else if (nextTile.Y == gamestate.You.Y + 1 || (gamestate.You.Y == gamestate.Map.Height - 1 && nextTile.Y == 0))
                Write("DOWN");
            else if (nextTile.X == gamestate.You.X - 1 || (gamestate.You.X == 0 && nextTile.X == gamestate.Map.Width - 1))
                Write("LEFT");
            else if (nextTile.X == gamestate.You.X + 1 || (gamestate.You.X == gamestate.Map.Width - 1 && nextTile.X == 0))
                Write("RIGHT");
            else
            {
                Console.WriteLine("Go ????");
            }
        }

        /// <summary>
        /// Returns false when nextTile is within range grid steps of any dangerous opponent. Steps
        /// wrap around the edges and pass through walls, since GetNeighbors does not filter. With
        /// range 2 and an opponent at (10, 10), (12, 10) and (11, 11) are unsafe and (13, 10) is
        /// safe. The lists keep duplicates, so range 2 gathers 20 entries per dangerous opponent.
        /// </summary>
        private bool IsSafe(Tile nextTile, int range, Gamestate gamestate)
        {
            var dangerousPositions = gamestate.Others.Where(p => p.Isdangerous)
                .Select(player => new Point(player.X, player.Y)).ToList();

            var allNeighbors = new List<Tile>();
            var neighbors = new List<Tile>();
            foreach (var d in dangerousPositions)
            {
                allNeighbors.AddRange(GetNeighbors(d.X, d.Y));
                neighbors.AddRange(GetNeighbors(d.X, d.Y));
            }
            // The first ring is already collected, so range minus 1 more rings are expanded; range
            // 1 means direct neighbours only.
            range--;
            while (range > 0)
            {
                var tmp = neighbors.ToList();
                neighbors.Clear();
                foreach (var n in tmp)
                {
                    allNeighbors.AddRange(GetNeighbors(n.X, n.Y));
                    neighbors.AddRange(GetNeighbors(n.X, n.Y));
                }
                range--;
            }
            foreach (var allNeighbor in allNeighbors)
            {
                if (allNeighbor.X == nextTile.X && allNeighbor.Y == nextTile.Y) return false;
            }
            return true;
        }

        /// <summary>
        /// Single-ring version: it returns false only when nextTile is directly next to a dangerous
        /// opponent.
        /// </summary>
        private bool IsSafe(Tile nextTile, Gamestate gamestate)
        {
            foreach (var dangerus in gamestate.Others.Where(p => p.Isdangerous))
            {
                var neighbors = GetNeighbors(dangerus.X, dangerus.Y);
                foreach (var neighbor in neighbors)
                {
                    if (neighbor.X == nextTile.X && neighbor.Y == nextTile.Y) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Item2 is either a path length from BestPathToTileType or 0 for a fallback target. A
        /// unique lowest Item2 is returned directly; a tie, such as several paths of equal length,
        /// hands over to GetShortesBestAlternativePath.
        /// </summary>
        private List<Tile> GetShortesPath(List<Tuple<List<Tile>, int>> tilePath, Gamestate gamestate)
        {
            var bestTilePath = tilePath.Where(p => p.Item2 == tilePath.Select(tp => tp.Item2).Min()).ToList();
            return bestTilePath.Count == 1 ? bestTilePath[0].Item1 : GetShortesBestAlternativePath(tilePath, gamestate);
        }

        /// <summary>
        /// Runs a fresh search for the tile type at the end of the first input path, without
        /// ranking the input paths themselves. The window radius grows by 1 from _range while
        /// nothing is found and the radius squared is below the map's cell count. Each resulting
        /// path is scored by what lies around its end, and the first top-scoring path is returned;
        /// an empty list means nothing was found.
        /// </summary>
        private List<Tile> GetShortesBestAlternativePath(List<Tuple<List<Tile>, int>> tilePath, Gamestate gamestate)
        {
            var range = _range;
            var possiblePathToTileTypes = GetBestPossiblePathToTileType(gamestate, range, tilePath.First().Item1.Last().TileType).ToList();
            while (!possiblePathToTileTypes.Any() && range * range < _map.Length)
            {
                range++;
                possiblePathToTileTypes = GetBestPossiblePathToTileType(gamestate, range, tilePath.First().Item1.Last().TileType).ToList();
            }

            if (possiblePathToTileTypes.Any())
            {
                if (possiblePathToTileTypes.Count == 1)
                    return possiblePathToTileTypes[0].Item1;
                for (var i = 0; i < possiblePathToTileTypes.Count; i++)
                {
                    var path = possiblePathToTileTypes[i];
                    Tile last = null;
                    if (path.Item1.Count > 1)
                    {
                        last = path.Item1[path.Item1.Count - 2];
                    }
                    var current = path.Item1.Last();
                    var neighbors = GetNeighbors(current.X, current.Y);
                    foreach (var tile in neighbors.ToList())
                    {
                        if (last != null && tile.X == last.X && tile.Y == last.Y) neighbors.Remove(tile);
                        else if (!tile.IsWalkable(gamestate)) neighbors.Remove(tile);
                    }
                    // The score counts 1 per Pellet and 10 per SuperPellet among the end tile's
                    // walkable neighbours, leaving out the tile the path arrived from. Example:
                    // neighbours made up of the previous tile, a wall, a Pellet and a SuperPellet
                    // score 11. The score replaces Item2, which held the path length.
                    var possibleTilePointCounter = 0;
                    foreach (var tile in neighbors)
                    {
                        if (tile.TileType == TileType.Pellet) possibleTilePointCounter++;
                        else if (tile.TileType == TileType.SuperPellet) possibleTilePointCounter += 10;
                    }
                    possiblePathToTileTypes[i] = new Tuple<List<Tile>, int>(possiblePathToTileTypes[i].Item1,
                        possibleTilePointCounter);
                }
                var best = possiblePathToTileTypes.FirstOrDefault(p =>
                    p.Item2 == possiblePathToTileTypes.Max(o => o.Item2));
                return best == null ? new List<Tile>() : best.Item1;
            }

            return new List<Tile>();
        }

        /// <summary>
        /// Collects goal tiles of the given types inside the window, orders them farthest first,
        /// and turns them into searched paths.
        /// </summary>
        private IEnumerable<Tuple<List<Tile>, int>> GetBestPossiblePathToTileType(Gamestate gamestate, int range, params TileType[] tiles)
        {
            var heuristicValues = GetHeuristicValues(gamestate, range, tiles, gamestate.You.X, gamestate.You.Y);
            heuristicValues = heuristicValues.OrderByDescending(o => o.Item2).ToList();
            var tilePath = BestPathToTileType(gamestate, heuristicValues);
            return tilePath;
        }

        /// <summary>
        /// Repeatedly takes the candidates with the highest heuristic, drops those an opponent is
        /// clearly closer to, and searches paths to the rest, stopping when candidates run out or
        /// 80 ms pass. From two or more found paths it then keeps those with the best end-tile
        /// Points-to-G ratio and the highest Points, filtered by RemoveFalsePaths.
        /// </summary>
        private IEnumerable<Tuple<List<Tile>, int>> BestPathToTileType(Gamestate gamestate, List<Tuple<Tile, double>> heuristicValues)
        {
            var bestPaths = new List<Tuple<List<Tile>, int>>();
            // Fixed once from the starting count. With more than Hcorrections (5) candidates, a
            // found path also removes every candidate lying on it, since the far goal's path
            // passes them; with five or fewer, only the searched candidate is removed.
            var manyHeuristicValues = heuristicValues.Count > Hcorrections;
            while (heuristicValues.Any())
            {
                if (_sw.ElapsedMilliseconds > 80)
                {
                    break;
                }

                var maxHeuristic = heuristicValues.Max(p => p.Item2);
                var farthest = heuristicValues.Where(p => p.Item2 == maxHeuristic).ToList();
                foreach (var tuple in farthest)
                {
                    var tp = tuple.Item1;
                    var playerIsCloser = false;
                    foreach (var player in gamestate.Others)
                    {
                        // Example: a goal at heuristic 12 from the player is dropped if any
                        // opponent's heuristic to it is below 7.
                        if (_aStar.Heuristic(new Point(player.X, player.Y), new Point(tp.X, tp.Y), gamestate) <
                            tuple.Item2 - Hcorrections)
                        {
                            playerIsCloser = true;
                            heuristicValues.Remove(tuple);
                            break;
                        }
                    }

                    if (playerIsCloser)
                        continue;

                    var plan = _aStar.Search(new Point(gamestate.You.X, gamestate.You.Y), new Point(tp.X, tp.Y), gamestate);
                    if (plan != null)
                    {
                        // Item2 holds the path's tile count, which RemoveFalsePaths compares with
                        // the nearest opponent's path.
                        bestPaths.Add(new Tuple<List<Tile>, int>(plan.ToList(), plan.Count));
                        if (manyHeuristicValues)
                        {
                            foreach (var pathTile in plan)
                            {
                                var passedTile = heuristicValues.FirstOrDefault(o => o.Item1.X == pathTile.X && o.Item1.Y == pathTile.Y);
                                if (passedTile != null)
                                {
                                    heuristicValues.Remove(passedTile);
                                }
                            }
                        }
                        else
                        {
                            heuristicValues.Remove(tuple);
                        }
                    }
                    else
                    {
                        heuristicValues.Remove(tuple);
                    }
                }
            }
            if (!bestPaths.Any())
                return new List<Tuple<List<Tile>, int>>();
            if (bestPaths.Count == 1) return bestPaths;
            var bestPathsCopy = bestPaths.ToList();
            var bestPathsTemp = new List<Tuple<List<Tile>, int>>();
            // Each pass picks the top Points*2/G ratio, then the highest Points among those, and
            // lets RemoveFalsePaths drop paths an opponent reaches sooner. Removed paths also
            // leave bestPaths, so the next pass moves on to the next best ratio, and the loop ends
            // when some path survives or none are left.
            while (!bestPathsTemp.Any() && bestPaths.Any())
            {
                var max = bestPaths.Max(o => (o.Item1.Last().Points * 2.0 / o.Item1.Last().G));
                bestPathsTemp = bestPaths.Where(o => (o.Item1.Last().Points *2.0 / o.Item1.Last().G) == max).ToList();
                bestPathsTemp = bestPathsTemp.Where(o => o.Item1.Last().Points ==
                                                  bestPathsTemp.Max(o2 => o2.Item1.Last().Points))
                    .ToList();
                RemoveFalsePaths(gamestate, bestPathsTemp, bestPaths);
            }
            if (bestPathsTemp.Any())
            {
                return bestPathsTemp;
            }

            else
            {
                // If every path was removed, the same ratio and Points selection runs again on the
                // untouched copy, so a result comes back whenever at least one path was found.
                var max = bestPathsCopy.Max(o => (o.Item1.Last().Points * 2.0 / o.Item1.Last().G));
                bestPaths = bestPathsCopy.Where(o => (o.Item1.Last().Points * 2.0 / o.Item1.Last().G) == max).ToList();
                bestPaths = bestPaths.Where(o => o.Item1.Last().Points ==
                                                   bestPaths.Max(o2 => o2.Item1.Last().Points)).ToList();
                return bestPaths;
            }
        }

        /// <summary>
        /// For each path it finds the opponent with the lowest heuristic to the end tile and
        /// searches that opponent's path there. When the opponent's path has fewer tiles than the
        /// player's (Item2), the path is removed from both lists; the loop walks a copy so the
        /// lists can be edited.
        /// </summary>
        private void RemoveFalsePaths(Gamestate gamestate, List<Tuple<List<Tile>, int>> bestPathsTemp, List<Tuple<List<Tile>, int>> bestPaths)
        {
            foreach (var path in bestPathsTemp.ToList())
            {
                var pTile = path.Item1.Last();
                var nearestPlayer = 9999d;
                var nearestPlayerPoint = new Point(0, 0);
                foreach (var player in gamestate.Others)
                {
                    var dist = _aStar.Heuristic(new Point(player.X, player.Y), new Point(pTile.X, pTile.Y), gamestate);
                    if (dist < nearestPlayer)
                    {
                        nearestPlayer = dist;
                        nearestPlayerPoint = new Point(player.X, player.Y);
                    }
                }
                var planToTile = _aStar.Search(nearestPlayerPoint,
                    new Point(pTile.X, pTile.Y), gamestate);
                if (planToTile != null)
                {
                    if (planToTile.Count < path.Item2)
                    {
                        bestPaths.Remove(path);
                        bestPathsTemp.Remove(path);
                    }
                }
            }
        }

        /// <summary>
        /// Scans the square of half-width range around (fromX, fromY), clipped to the map, for
        /// tiles of the requested types, pairing each with its heuristic from that origin. When the
        /// scan meets a tunnel end from _teleports, it recurses from the other end, so tiles beyond
        /// a tunnel are measured from the tunnel's far end.
        /// </summary>
        private List<Tuple<Tile, double>> GetHeuristicValues(Gamestate gamestate, int range, TileType[] tiles, int fromX, int fromY)
        {
            //for som itererer gjennom de tilliggende feltene
            var startX = fromX - range;
            var endX = fromX + range;
            var startY = fromY - range;
            var endY = fromY + range;
            // rx, rxx, ry and ryy record how far the unclipped square ran past the left, right,
            // top and bottom edges. Example: from x = 2 with range 8, startX is -6, so rx becomes
            // 6 and the scan starts at column 0.
            var rx = 0;
            var ry = 0;
            var rxx = 0;
            var ryy = 0;
            //kan enklere hvis man har et map med de fire hjørnene...
            if (startX < 0)
            {
                rx = Math.Abs(startX);
                startX = 0;
            }
            if (endX > _map.GetLength(0) - 1)
            {
                rxx = endX - _map.GetLength(0) - 1;
                endX = _map.GetLength(0) - 1;
            }
            if (startY < 0)
            {
                ry = Math.Abs(startY);
                startY = 0;
            }
            if (endY > _map.GetLength(1) - 1)
            {
                ryy = endY - _map.GetLength(1) - 1;
                endY = _map.GetLength(1) - 1;
            }
            var list = new List<Tuple<Tile, double>>();
            
            // The recursion radius behind a teleport is the largest amount by which the square ran
            // past any map edge, counted two less past the right and bottom edges. That shrinks the
            // radius on each pass between tunnels on neighbouring rows, which ends the recursion there.
            var max = new List<int>{rx,rxx,ry,ryy}.Max();

            // Example: on a map 20 wide, a recursion from x = 19 with range 6 gives endX = 25, so
            // rxx = 25 - 20 - 1 = 4, and the next tunnel hop uses radius 4 unless another
            // overshoot is larger.
            for (var x = startX; x <= endX; x++)
            {
                for (var y = startY; y <= endY; y++)
                {
                    // Skipping the origin also skips the tunnel check for it, so a call started on
                    // a tunnel end does not jump straight back through the same tunnel. With range
                    // 0 only the origin is in the window, which ends the recursion.
                    if (x == fromX && y == fromY)
                    {
                        continue;
                    }
                    var tile = _map[x, y];
                    if (tiles.Contains(tile.TileType))
                    {
                        if (_sw.ElapsedMilliseconds > 90)
                        {
                            // This leaves only the inner loop over y; the outer loop moves on to
                            // the next column and checks the time again.
                            break;
                        }
                        var heuristic = _aStar.Heuristic(new Point(fromX, fromY), new Point(x, y), gamestate);
                        list.Add(new Tuple<Tile, double>(tile, heuristic));
                    }
                    // Every tile in the window is checked against each tunnel end, whatever its
                    // type. A goal tile may be listed more than once when it is reached both
                    // directly and through a tunnel.
                    foreach (var teleport in _teleports)
                    {
                        if (teleport.Item1.X == tile.X && teleport.Item1.Y == tile.Y)
                            list.AddRange(GetHeuristicValues(gamestate,max, tiles,
                                teleport.Item2.X, teleport.Item2.Y));
                        else if(teleport.Item2.X == tile.X && teleport.Item2.Y == tile.Y)
                            list.AddRange(GetHeuristicValues(gamestate, max, tiles,
                                teleport.Item1.X, teleport.Item1.Y));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the four orthogonal neighbours in the order left, right, up, down, wrapping
        /// across each map edge. Walls are included, so callers filter with IsWalkable where
        /// needed, and the order matters because several callers take First().
        /// </summary>
        private List<Tile> GetNeighbors(int x, int y)
        {
            var neighbors = new List<Tile>
            {
                x-1 < 0 ? _map[_map.GetLength(0)-1,y] : _map[x-1,y],
                x+1 >= _map.GetLength(0) ? _map[0, y] : _map[x+1, y],
                y-1 < 0 ? _map[x,_map.GetLength(1)-1] : _map[x,y-1],
                y+1 >= _map.GetLength(1) ? _map[x,0] : _map[x,y+1]
            };
            return neighbors;
        }

        /// <summary>
        /// Searches a path from the player to every tile of the given types on the map and pairs
        /// each path with its tile count; the cost grows with the number of matching tiles.
        /// </summary>
        private List<Tuple<LinkedList<Tile>, int>> GetPathToTileType(Gamestate gamestate, params TileType[] tiles)
        {
            var pathToTileTypes = new List<Tuple<LinkedList<Tile>, int>>();

            //Finn
            foreach (var tile in _map)
            {
                if (tiles.Contains(tile.TileType))
                {
                    var plan = _aStar.Search(new Point(gamestate.You.X, gamestate.You.Y), new Point(tile.X, tile.Y),
                        gamestate);
                    if (plan != null)
                    {
                        pathToTileTypes.Add(new Tuple<LinkedList<Tile>, int>(plan, plan.Count));
                    }
                }
            }
            return pathToTileTypes;
        }

        /// <summary>
        /// Ranks all matching tiles by heuristic from the player and searches only those tied at
        /// the lowest value, returning the found paths with their tile counts. With no matching
        /// tile on the map it returns an empty list.
        /// </summary>
        private List<Tuple<List<Tile>, int>> GetShortestPathToTileType(Gamestate gamestate, params TileType[] tileTypes)
        {
            var possibleTilePathToTileTypes = new List<Tuple<List<Tile>, int>>();
            var tiles = _map.Cast<Tile>().Where(tile => tileTypes.Contains(tile.TileType)).ToList();
            var planDist = new List<Tuple<Tile, double>>();
            foreach (var tile in tiles)
            {
                var planToClosestTile = _aStar.Heuristic(new Point(gamestate.You.X, gamestate.You.Y),
                    new Point(tile.X, tile.Y), gamestate);
                planDist.Add(new Tuple<Tile, double>(tile, planToClosestTile));
            }
            if (!planDist.Any())
                return possibleTilePathToTileTypes;
            var min = planDist.Min(t => t.Item2);
            var closestTiles = planDist.Where(t => t.Item2 == min).Select(o => o.Item1).ToList();
            foreach (var tile in closestTiles)
            {
                var plan = _aStar.Search(new Point(gamestate.You.X, gamestate.You.Y), new Point(tile.X, tile.Y), gamestate);
                if (plan != null)
                {
                    possibleTilePathToTileTypes.Add(new Tuple<List<Tile>, int>(plan.ToList(), plan.Count));
                }
            }
            return possibleTilePathToTileTypes;
        }

        /// <summary>
        /// Returns the result of GetBestPossiblePathToTileType as a list.
        /// </summary>
        private List<Tuple<List<Tile>, int>> GetBestPathToTileTypeWhereIclosest(Gamestate gamestate, int range, params TileType[] tileTypes)
        {
            return GetBestPossiblePathToTileType(gamestate, range, tileTypes).ToList();
        }

        /// <summary>
        /// One breadth-first ring step: replaces neighbors with those grid neighbours of its tiles
        /// that are not yet in allNeighbors and adds them there too, so repeated calls grow the
        /// rings outward without revisiting.
        /// </summary>
        private void GetNeighbors(ref List<Tile> neighbors, ref List<Tile> allNeighbors)
        {
            var tempNeighbors = neighbors.ToList();
            neighbors.Clear();
            foreach (var tn in tempNeighbors.ToList())
            {
                tempNeighbors = GetNeighbors(tn.X, tn.Y);
                foreach (var t in tempNeighbors)
                {
                    if (!allNeighbors.Contains(t))
                    {
                        allNeighbors.Add(t);
                        neighbors.Add(t);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the command as ASCII bytes exactly as given, with nothing appended; ASCIIEncoding
        /// turns any character outside ASCII into '?'.
        /// </summary>
        private void Write(string message)
        {
            var encoding = new ASCIIEncoding();
            byte[] byteArray = encoding.GetBytes(message);
            _writer.Write(byteArray, 0, byteArray.Length);
        }
    }
}
