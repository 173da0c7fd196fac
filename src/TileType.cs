namespace GhostlyAi
{
    public enum TileType
    {
        Floor,
        Wall,
        Door,
        Pellet,
        SuperPellet,
        Player,
        /// <summary>
        /// The edge scan's name for open floor ('_'), so it is the same value as Floor.
        /// </summary>
        Empty = Floor
    }
}
