/*
 * Message that carries one Gamestate.
 */
namespace GhostlyAi
{
    public class Stateupdate : JsonMessage
    {
        public Gamestate Gamestate { get; set; }
    }
}
