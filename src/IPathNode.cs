namespace GhostlyAi
{
    /// <summary>
    /// A grid cell that SpatialAStar can search over. G, H, F and Points are written back by the
    /// search so callers can read them from the returned path.
    /// </summary>
    public interface IPathNode<TUserContext>
    {
        int X { get; }
        int Y { get; }
        TileType TileType { get; }
        double G { get; set; }
        double H { get; set; }
        double F { get; set; }
        double Points { get; set; }
        bool IsWalkable(TUserContext inContext);
    }
}
