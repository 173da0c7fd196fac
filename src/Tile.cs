namespace GhostlyAi
{
    public class Tile : IPathNode<Gamestate>
    {
        public int X { get; set; }
        public int Y { get; set; }
        public TileType TileType { get; set; }
        public double G { get; set; }
        public double H { get; set; }
        public double F { get; set; }
        public double Points { get; set; }

        /// <summary>
        /// Every tile but a wall can be stepped on.
        /// </summary>
        public bool IsWalkable(Gamestate inContext)
        {
            return TileType != TileType.Wall;
        }
    }
}
