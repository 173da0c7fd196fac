/*
 * Holds one game state: the map, the other players, and this player.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GhostlyAi
{
    public class Gamestate
    {
        public Map Map { get; set; }
        public List<Player> Others { get; set; }
        public Player You { get; set; }
    }
}
