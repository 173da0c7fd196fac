using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GhostlyAi.Tests
{
    /// <summary>
    /// The server's side of one connection: listens on 127.0.0.1, runs the client on a task, and
    /// sends and reads what the game's server would.
    /// </summary>
    sealed class GameServer : IDisposable
    {
        private static readonly string[] Moves = { "UP", "DOWN", "LEFT", "RIGHT" };
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _client;
        private NetworkStream _stream;
        private Task _run;

        public GameServer()
        {
            _listener.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public bool Pending { get { return _listener.Pending(); } }

        /// <summary>
        /// Runs the client, accepts its connection and checks the name it greets with.
        /// </summary>
        public void Start(Action client)
        {
            _run = Task.Run(client);
            var accept = _listener.AcceptTcpClientAsync();
            Task.WaitAny(accept, _run);
            Assert.True(accept.IsCompleted, "the client did not connect");
            _client = accept.Result;
            _stream = _client.GetStream();
            _stream.ReadTimeout = 30000;
            Assert.Equal("NAME Torroza", Read("NAME Torroza".Length));
        }

        public void StartTorroza()
        {
            Start(() => new Torroza().Start("127.0.0.1", Port, "Torroza"));
        }

        private string Read(int count)
        {
            var buffer = new byte[count];
            var read = 0;
            int n;
            while (read < count && (n = _stream.Read(buffer, read, count - read)) > 0) read += n;
            return Encoding.ASCII.GetString(buffer, 0, read);
        }

        public void Send(object message)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message) + "\n");
            _stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sends a stateupdate and returns the move word that answers it. 'Y' in rows is our
        /// position, 'P' an opponent and 'D' a dangerous one; each is sent as floor.
        /// </summary>
        public string Update(bool dangerous, params string[] rows)
        {
            object you = null;
            var others = new System.Collections.Generic.List<object>();
            for (var y = 0; y < rows.Length; y++)
                for (var x = 0; x < rows[y].Length; x++)
                {
                    var c = rows[y][x];
                    if (c == 'Y') you = new { id = 0, x, y, score = 0, isdangerous = dangerous };
                    else if (c == 'P' || c == 'D') others.Add(new { id = others.Count + 1, x, y, score = 0, isdangerous = c == 'D' });
                }
            var content = rows.Select(r => new string(r.Select(c => "YPD".IndexOf(c) >= 0 ? '_' : c).ToArray())).ToList();
            var map = new { content, width = rows[0].Length, height = rows.Length, pelletsleft = 0 };
            Send(new { messagetype = "stateupdate", gamestate = new { map, you, others } });
            return ReadMove();
        }

        public string ReadMove()
        {
            var text = "";
            var buffer = new byte[1];
            while (true)
            {
                var word = Moves.FirstOrDefault(m => text.StartsWith(m, StringComparison.Ordinal));
                if (word != null) return word;
                var n = _stream.Read(buffer, 0, buffer.Length);
                if (n == 0) return text;
                text += Encoding.ASCII.GetString(buffer, 0, n);
            }
        }

        /// <summary>
        /// Closes the server's side of the connection, checks that the client returns, and gives
        /// what it wrote after the last move that was read.
        /// </summary>
        public string Close()
        {
            _client.Client.Shutdown(SocketShutdown.Send);
            Assert.True(_run.Wait(TimeSpan.FromSeconds(60)), "the client did not return after the server closed");
            return new System.IO.StreamReader(_stream).ReadToEnd();
        }

        public void Dispose()
        {
            if (_client != null) _client.Close();
            _listener.Stop();
        }
    }
}
