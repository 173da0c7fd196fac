/*
 * Tests Torroza's Main, which takes the IP and port from its arguments or from the console, and
 * the moves Torroza answers stateupdates with. Each test opens a GameServer, starts the client on
 * a task, sends messages and reads one move word per update, then calls Close so the test fails if
 * the client does not return.
 */
using System.IO;
using Xunit;

namespace GhostlyAi.Tests
{
    public class TorrozaTests
    {
        /// <summary>
        /// The argument array is wrapped in an object array so that it reaches Main as its one
        /// string[] parameter rather than being taken as the list of parameters.
        /// </summary>
        private static void RunMain(params string[] args)
        {
            typeof(Torroza).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void MainConnectsToTheIpAndPortItIsGiven()
        {
            using (var server = new GameServer())
            {
                server.Start(() => RunMain("127.0.0.1", server.Port.ToString()));
                server.Close();
            }
        }

        [Fact]
        public void MainReadsIpAndPortFromTheConsoleWithoutArguments()
        {
            // Console.In is restored in the finally block, so later tests, which run one at a
            // time, read from the real console again.
            var input = System.Console.In;
            using (var server = new GameServer())
            {
                // The IP and the port are each given on their own line.
                System.Console.SetIn(new StringReader("127.0.0.1\n" + server.Port + "\n"));
                try
                {
                    server.Start(() => RunMain());
                    server.Close();
                }
                finally
                {
                    System.Console.SetIn(input);
                }
            }
        }

        [Fact]
        public void MainDoesNotConnectWhenThePortIsNotANumber()
        {
            using (var server = new GameServer())
            {
                // This runs on the test thread, so Main has to return by itself, and afterwards no
                // connection may be waiting on the listener.
                RunMain("127.0.0.1", "port");
                Assert.False(server.Pending);
            }
        }

        [Fact]
        public void AnUpdateIsAnsweredWithAMoveTowardThePelletsAndStartReturnsWhenTheServerCloses()
        {
            using (var server = new GameServer())
            {
                server.StartTorroza();
                server.Send(new { messagetype = "startofround" });
                // You stand at (4,1) with pellets at x 1 to 3 on the left, open floor on the right
                // and a dead end below, so the one step toward the pellets is LEFT.
                Assert.Equal("LEFT", server.Update(false,
                    "||||||||||",
                    "|...Y____|",
                    "||||_|||||",
                    "||||||||||"));
                server.Close();
            }
        }

        // The second update's two pellets tie, and the tie-break's narrower scan finds neither of
        // them, so the turn falls back to the first update's target.
        [Fact]
        public void TheFallbackToTheOldTargetAnswersWithOneMove()
        {
            using (var server = new GameServer())
            {
                server.StartTorroza();
                // The pellets lie at x 3, 13 and 25 and you stand at 15; the pellet at 13 is two
                // steps away, so LEFT. In the second update, from 14, the pellets at 3 and 25 are
                // both 11 steps away.
                Assert.Equal("LEFT", server.Update(false,
                    "||||||||||||||||||||||||||||||",
                    "|__._________._Y_________.___|",
                    "||||||||||||||||||||||||||||||"));
                server.Update(false,
                    "||||||||||||||||||||||||||||||",
                    "|__.__________Y__________.___|",
                    "||||||||||||||||||||||||||||||");
                // An empty string means that the second update was answered with a single move
                // word and nothing more.
                Assert.Equal("", server.Close());
            }
        }

        [Fact]
        public void ASuperPelletWithinReachIsChosenOverNearerPellets()
        {
            using (var server = new GameServer())
            {
                server.StartTorroza();
                // The nearest pellet is one step to the left, but the super pellet at x 8, four
                // steps to the right, is chosen.
                Assert.Equal("RIGHT", server.Update(false,
                    "||||||||||||",
                    "|...Y___o__|",
                    "||||||||||||"));
                server.Close();
            }
        }

        [Fact]
        public void AStepNearADangerousOpponentIsSwappedForAnotherOne()
        {
            using (var server = new GameServer())
            {
                server.StartTorroza();
                string[] rows =
                {
                    "|||||||||",
                    "|Y..D___|",
                    "|_|||||||",
                    "|||||||||"
                };
                // The first update of a round clears the opponents' danger flags.
                Assert.Equal("RIGHT", server.Update(false, rows));
                // The same map a second time: the danger flag now counts, so RIGHT, toward a tile
                // two steps from D at (4,1), is replaced by DOWN into the floor under you.
                Assert.Equal("DOWN", server.Update(false, rows));
                server.Close();
            }
        }

        [Fact]
        public void WhileDangerousWithNoPelletsLeftTheMoveGoesTowardTheOpponent()
        {
            using (var server = new GameServer())
            {
                server.StartTorroza();
                // You are dangerous, no pellets are left, and the opponent P is three steps to the
                // right, so the move is RIGHT rather than DOWN.
                Assert.Equal("RIGHT", server.Update(true,
                    "||||||||||",
                    "|___Y__P_|",
                    "||||_|||||",
                    "||||||||||"));
                server.Close();
            }
        }

        // The pellets past the right edge lie beyond the scan's reach, so SetTarget picks one of
        // them, weighed against the opponent.
        [Theory]
        [InlineData("RIGHT", new[]
        {
            "||||||||||||||||||||",
            "||||||||||P|||||||||",
            "...________________Y",
            "||||||||||||||||||||"
        })]
        [InlineData("DOWN", new[]
        {
            "|||||Y||||||||||||||",
            "|____.______________",
            "|||||.||||||||||||||",
            "||||||||||||||||||||"
        })]
        public void StepsAtTheMapsEdgesAreSentInTheirOwnDirection(string move, string[] rows)
        {
            // Dispose closes the connection and the listener even when an assertion inside fails.
            using (var server = new GameServer())
            {
                server.StartTorroza();
                Assert.Equal(move, server.Update(false, rows));
                server.Close();
            }
        }
    }
}
