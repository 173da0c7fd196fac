/*
 * Message that carries a Map and the Player stored as You.
 */
using GhostlyAi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GhostlyAi
{
    public class Welcome : JsonMessage
    {
        public Map Map { get; set; }
        public Player You { get; set; }

    }
}
