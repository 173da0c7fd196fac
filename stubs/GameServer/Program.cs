// A plain stand-in for the game's server, so that the client in src can be started and played.
// It is not the game's server: it serves one client on 127.0.0.1, its opponents stand still, and
// it keeps only the rules the client plays by (pellets, super pellets, danger, edges that wrap).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace GameServer
{
    class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.WriteLine("Usage: GameServer PORT MAPFILE [TICKS] [ROUNDS]");
                return 1;
            }
            var rows = File.ReadAllLines(args[1]).Where(l => l.Length > 0).ToArray();
            var ticks = args.Length > 2 ? int.Parse(args[2]) : 500;
            var rounds = args.Length > 3 ? int.Parse(args[3]) : 1;

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port);
            using (var client = listener.AcceptTcpClient())
            {
                listener.Stop();
                var game = new Game(client.GetStream(), rows);
                try
                {
                    game.Play(ticks, rounds);
                }
                catch (IOException e)
                {
                    Console.WriteLine("The client left: " + e.Message);
                    return 1;
                }
            }
            Console.WriteLine("Connection closed");
            return 0;
        }
    }

    class Opponent
    {
        public int Id;
        public int X;
        public int Y;
        public bool Dangerous;
    }

    class Game
    {
        private static readonly string[] Moves = { "UP", "DOWN", "LEFT", "RIGHT" };
        private readonly NetworkStream _stream;
        private readonly string[] _rows;
        private readonly StringBuilder _input = new StringBuilder();
        private bool _closed;
        private char[,] _grid;
        private List<Opponent> _others;
        private int _startX, _startY, _x, _y, _score, _dangerLeft;

        public Game(NetworkStream stream, string[] rows)
        {
            _stream = stream;
            _rows = rows;
            new Thread(ReadInput) { IsBackground = true }.Start();
        }

        private int Width { get { return _grid.GetLength(0); } }
        private int Height { get { return _grid.GetLength(1); } }

        public void Play(int ticks, int rounds)
        {
            Reset();
            Console.WriteLine("Client: " + TakeInput(TimeSpan.FromSeconds(1)));
            Send(new { messagetype = "welcome", map = MapJson(), you = YouJson() });
            for (var round = 1; round <= rounds; round++)
            {
                Reset();
                Send(new { messagetype = "startofround" });
                for (var tick = 1; tick <= ticks && PelletsLeft() > 0; tick++)
                {
                    lock (_input) _input.Clear();
                    Send(new { messagetype = "stateupdate", gamestate = new { map = MapJson(), you = YouJson(), others = _others.Select(OpponentJson) } });
                    var move = NextMove(TimeSpan.FromSeconds(1));
                    Step(move);
                    Console.WriteLine("tick {0} {1} ({2},{3}) score {4} pellets {5} {6}", tick, move ?? "-", _x, _y,
                        _score, PelletsLeft(), _dangerLeft > 0 ? "dangerous" : "safe");
                }
                Send(new { messagetype = "endofround" });
                Console.WriteLine("End of round {0}: score {1}", round, _score);
            }
        }

        /// <summary>
        /// Lays the map file out again: 'Y' is our start, 'P' and 'D' are opponents, all on floor.
        /// </summary>
        private void Reset()
        {
            _grid = new char[_rows.Max(r => r.Length), _rows.Length];
            _others = new List<Opponent>();
            _score = 0;
            _dangerLeft = 0;
            for (var y = 0; y < _rows.Length; y++)
            {
                for (var x = 0; x < _rows[y].Length; x++)
                {
                    var c = _rows[y][x];
                    if (c == 'Y')
                    {
                        _startX = x;
                        _startY = y;
                    }
                    else if (c == 'P' || c == 'D')
                        _others.Add(new Opponent { Id = _others.Count + 1, X = x, Y = y, Dangerous = c == 'D' });
                    _grid[x, y] = "YPD".IndexOf(c) >= 0 ? '_' : c;
                }
            }
            _x = _startX;
            _y = _startY;
        }

        /// <summary>
        /// One tile in the move's direction, wrapping at the edges; a wall or no move stays put.
        /// </summary>
        private void Step(string move)
        {
            var dangerous = _dangerLeft > 0;
            if (dangerous) _dangerLeft--;
            int x = _x, y = _y;
            if (move == "UP") y = (y + Height - 1) % Height;
            else if (move == "DOWN") y = (y + 1) % Height;
            else if (move == "LEFT") x = (x + Width - 1) % Width;
            else if (move == "RIGHT") x = (x + 1) % Width;
            if (_grid[x, y] == '|') return;
            _x = x;
            _y = y;
            if (_grid[x, y] == '.')
                _score += 1;
            else if (_grid[x, y] == 'o')
            {
                _score += 10;
                _dangerLeft = 20;
            }
            if (_grid[x, y] == '.' || _grid[x, y] == 'o') _grid[x, y] = '_';

            var other = _others.FirstOrDefault(o => o.X == x && o.Y == y);
            if (other == null) return;
            if (dangerous)
            {
                _others.Remove(other);
                Console.WriteLine("Opponent {0} leaves the round", other.Id);
            }
            else if (other.Dangerous)
            {
                Send(new { messagetype = "dead" });
                Console.WriteLine("Dead at ({0},{1})", x, y);
                _x = _startX;
                _y = _startY;
            }
        }

        private int PelletsLeft()
        {
            return _grid.Cast<char>().Count(c => c == '.' || c == 'o');
        }

        private object MapJson()
        {
            var content = Enumerable.Range(0, Height)
                .Select(y => new string(Enumerable.Range(0, Width).Select(x => _grid[x, y]).ToArray())).ToList();
            return new { content, width = Width, height = Height, pelletsleft = PelletsLeft() };
        }

        private object YouJson()
        {
            return new { id = 0, x = _x, y = _y, score = _score, isdangerous = _dangerLeft > 0 };
        }

        private static object OpponentJson(Opponent o)
        {
            return new { id = o.Id, x = o.X, y = o.Y, score = 0, isdangerous = o.Dangerous };
        }

        private void Send(object message)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message) + "\n");
            _stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The client ends neither its name nor its moves with a separator, so input is kept as
        /// one text that the game reads words from.
        /// </summary>
        private void ReadInput()
        {
            var buffer = new byte[1024];
            try
            {
                int n;
                while ((n = _stream.Read(buffer, 0, buffer.Length)) > 0)
                    lock (_input)
                    {
                        _input.Append(Encoding.ASCII.GetString(buffer, 0, n));
                        Monitor.PulseAll(_input);
                    }
            }
            catch (IOException)
            {
            }
            lock (_input)
            {
                _closed = true;
                Monitor.PulseAll(_input);
            }
        }

        /// <summary>
        /// Whatever the client has sent once something arrives, or "" after the wait.
        /// </summary>
        private string TakeInput(TimeSpan wait)
        {
            lock (_input)
            {
                if (_input.Length == 0 && !_closed) Monitor.Wait(_input, wait);
                var text = _input.ToString();
                _input.Clear();
                return text;
            }
        }

        /// <summary>
        /// The first move word that arrives within the wait, or null.
        /// </summary>
        private string NextMove(TimeSpan wait)
        {
            var deadline = DateTime.UtcNow + wait;
            lock (_input)
            {
                while (true)
                {
                    var text = _input.ToString();
                    var first = Moves.Select(m => new { m, at = text.IndexOf(m, StringComparison.Ordinal) })
                        .Where(f => f.at >= 0).OrderBy(f => f.at).FirstOrDefault();
                    if (first != null) return first.m;
                    var left = deadline - DateTime.UtcNow;
                    if (_closed || left <= TimeSpan.Zero) return null;
                    Monitor.Wait(_input, left);
                }
            }
        }
    }
}
