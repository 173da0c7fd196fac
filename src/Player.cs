/*
 * Holds a player's id, grid position, score and Isdangerous flag.
 */
namespace GhostlyAi {
    public class Player {
        public int Id { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Score { get; set; }
        public bool Isdangerous { get; set; }
    }
}
