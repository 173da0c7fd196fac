namespace GhostlyAi
{
    /// <summary>
    /// An item that keeps its own slot in PriorityQueue's list.
    /// </summary>
    public interface IIndexedObject
    {
        int Index { get; set; }
    }
}
