/*
 * Finds shortest paths on a grid whose edges wrap around, with each cell linked to four
 * neighbours. Setting SearchSpace wraps every user cell in a PathNode and allocates all the
 * working maps once. Each Search then resets that shared state, runs A*, rebuilds the path from
 * the came-from grid, drops the start cell and writes a running pellet total onto each step.
 * Because this state is shared, one instance can run only one search at a time. Solver swaps in a
 * teleport-aware heuristic and step costs based on tile type and the game state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GhostlyAi;
using SettlersEngine;

namespace GhostlyAi
{
    public class Solver<TPathNode, TUserContext> : SpatialAStar<TPathNode, TUserContext>
        where TPathNode : IPathNode<TUserContext>
    {
        public Solver(TPathNode[,] inGrid)
            : base(inGrid)
        {
        }


        /// <summary>
        /// Takes the smallest of three estimates: the direct Manhattan distance, and for each
        /// teleport pair in either direction, the distance to one end plus the distance from the
        /// other end to the goal plus 1. For example, start (1,1), goal (18,1) and a pair
        /// (0,1)/(19,1) give a direct 17 but 1+1+1=3 through the pair. A context that is not a
        /// Gamestate gets the direct distance only.
        /// </summary>
        public override double Heuristic(Point start, Point end, TUserContext inUserContext)
        {
            var min = 999999.0;
            var gs = inUserContext as Gamestate;
            if (gs != null) {
                foreach (var tp in gs.Map.Teleports) {
                    var dist = Mhd(start, new Point(tp.Item1.X, tp.Item1.Y));
                    var dist3 = Mhd(new Point(tp.Item2.X, tp.Item2.Y), end);
                    var total = dist + dist3 + 1.0;
                    if (total < min) min = total;

                    var dist2 = Mhd(start, new Point(tp.Item2.X, tp.Item2.Y));
                    var dist4 = Mhd(new Point(tp.Item1.X, tp.Item1.Y), end);
                    var total2 = dist2 + dist4 + 1.0;
                    if (total2 < min) min = total2;
                } 
            }

            var betw = Mhd(start, end);
            if (betw < min) min = betw;
            return (min);
        }

        /// <summary>
        /// Manhattan distance, without wrapping at the grid edges.
        /// </summary>
        public double Mhd(Point inStart, Point inEnd) {
            return (Math.Abs(inStart.X - inEnd.X) + Math.Abs(inStart.Y - inEnd.Y));
        }

        /// <summary>
        /// Gives the cost of entering inTo based on its tile. A super pellet costs 1 and a pellet
        /// costs 2. Floor or door costs 10 when the goal is a super pellet and 15 otherwise, so
        /// plain floor weighs less when heading for a super pellet.
        /// </summary>
        protected override double NeighborDistance(PathNode inFrom, PathNode inTo, PathNode endPathNode, TUserContext inUserContext) {
            if (endPathNode.UserContext.TileType == TileType.SuperPellet) {
                if (inTo.UserContext.TileType == TileType.SuperPellet) {
                    return 1;
                } else if (inTo.UserContext.TileType == TileType.Pellet) {
                    return 2;
                } else if (inTo.UserContext.TileType == TileType.Floor || inTo.UserContext.TileType == TileType.Door) {
                    return 10;
                }
            } else {
                if (inTo.UserContext.TileType == TileType.SuperPellet) {
                    return 1;
                } else if (inTo.UserContext.TileType == TileType.Pellet) {
                    return 2;
                } else if (inTo.UserContext.TileType == TileType.Floor || inTo.UserContext.TileType == TileType.Door) {
                    return 15;
                }
            }
            // Only tile types outside the four above reach this point. A Player tile costs -20
            // while You.Isdangerous, and everything else costs 1.
            var gameState = inUserContext as Gamestate;
            if (gameState != null && gameState.You.Isdangerous)
                if (inTo.UserContext.TileType == TileType.Player) {
                    return -20;
                }
            return 1;
            
        }


        
    }


    public class SpatialAStar<TPathNode, TUserContext> where TPathNode : IPathNode<TUserContext>
    {
        /// <summary>
        /// Nodes already expanded in the current search.
        /// </summary>
        private OpenCloseMap _mClosedSet;
        private OpenCloseMap _mOpenSet;
        /// <summary>
        /// The same open nodes as _mOpenSet, ordered by F so that Pop yields the lowest estimate.
        /// </summary>
        private PriorityQueue<PathNode> _mOrderedOpenSet;
        /// <summary>
        /// Predecessor of each reached cell on its best known path. It is null for the start cell
        /// and for unreached cells.
        /// </summary>
        private PathNode[,] _mCameFrom;
        /// <summary>
        /// Every node that has been given a G in this search, read when extending a path.
        /// </summary>
        private OpenCloseMap _mRuntimeGrid;
        /// <summary>
        /// One PathNode per cell wrapping the user node, built once and reused across searches.
        /// </summary>
        private PathNode[,] _mSearchSpace;
        private TPathNode[,] _searchSpace;
        private readonly double _sqrt2 = Math.Sqrt(2);
		public int Width {get;set;}
		public int Height {get;set;}

        /// <summary>
        /// With a null grid nothing is allocated, so SearchSpace must be set before Search is
        /// called.
        /// </summary>
        public SpatialAStar(TPathNode[,] inGrid)
        {
            if (inGrid != null)
                SearchSpace = inGrid;
        }

        public TPathNode[,] SearchSpace
        {
            get
            {
                return _searchSpace;
            }
            set
            {
                _searchSpace = value;
                // Dimension 0 is x (Width) and dimension 1 is y (Height), matching the [column,
                // row] order of Map.GetTileMap.
                Width = value.GetLength(0);
                Height = value.GetLength(1);

                _mSearchSpace = new PathNode[Width, Height];
                _mClosedSet = new OpenCloseMap(Width, Height);
                _mOpenSet = new OpenCloseMap(Width, Height);
                _mCameFrom = new PathNode[Width, Height];
                _mRuntimeGrid = new OpenCloseMap(Width, Height);
                // A dummy PathNode acts as the comparer, since PathNode orders nodes by F.
                _mOrderedOpenSet = new PriorityQueue<PathNode>(new PathNode(0,0, default(TPathNode)));

                for (var x = 0; x < Width; x++)
                {
                    for (var y = 0; y < Height; y++)
                    {
                        // Every cell must be non-null. A null cell throws partway through, after
                        // the working arrays have already been replaced.
                        if (value[x, y] == null)
                            throw new ArgumentNullException();
                        _mSearchSpace[x, y] = new PathNode(x, y, value[x, y]);
                    }
                }
            }
        }

        public virtual double Heuristic(Point inStart, Point inEnd, TUserContext inUserContext)
        {
            // Straight-line (Euclidean) distance. Solver replaces it.
            return (Math.Sqrt((inStart.X - inEnd.X) * (inStart.X - inEnd.X) + (inStart.Y - inEnd.Y) * (inStart.Y - inEnd.Y)));

        }

        /// <summary>
        /// Wrapped neighbours differ by Width-1 or Height-1, so each difference is taken the short
        /// way round the edge. Solver overrides it.
        /// </summary>
        protected virtual double NeighborDistance(PathNode inFrom, PathNode inTo, PathNode endPathNode, TUserContext inUserContext)
        {
            int dx = Math.Abs(inFrom.X - inTo.X);
            int dy = Math.Abs(inFrom.Y - inTo.Y);
            dx = Math.Min(dx, Width - dx);
            dy = Math.Min(dy, Height - dy);

            // Example on a grid 20 wide: from (0,3) to (19,3), dx=19 becomes min(19,1)=1, so the
            // cost is 1. Two cells apart costs √2, and any farther pair throws.
            switch (dx + dy)
            {
                case 1:
                    return 1;
                case 2:
                    return _sqrt2;
                case 0:
                    return 0;

                default:
                    throw new ApplicationException();
            }
        }

		#region A*
		/// <summary>
		/// A* search for the shortest path. Returns a LinkedList of the nodes along the path without the start node.
        ///     The last (End or Last) element in the LinkedList is the destination node. Returns null if no path exists.
		/// </summary>
		public LinkedList<TPathNode> Search(Point inStartNode, Point inEndNode, TUserContext inUserContext) {
       
			// The coordinates index the grid directly, so points outside it throw.
			PathNode start = _mSearchSpace[inStartNode.X, inStartNode.Y];
			PathNode end = _mSearchSpace[inEndNode.X, inEndNode.Y];

			// When start and goal are the same cell, the list holds that cell itself and no Points
			// are written. Other paths exclude the start.
			if (ReferenceEquals(start, end)) {
                return new LinkedList<TPathNode>(new[] {start.UserContext});
            }

		    // Reused for every expansion. StoreNeighborNodes overwrites all four slots each time.
		    PathNode[] neighbors = new PathNode[4]; //neighboring nodes for the currently processed node

		    // These maps persist between calls, so each search must wipe them before starting.
		    _mClosedSet.Clear();
		    _mOpenSet.Clear();

		    _mRuntimeGrid.Clear();

		    _mOrderedOpenSet.Clear();

		    for (var x = 0; x < Width; x++) {
		        for (int y = 0; y < Height; y++) {
		            _mCameFrom[x, y] = null;
		        }
		    }

		    // Scores are mirrored onto the user node, because the returned list holds user nodes
		    // rather than PathNodes.
		    start.G = 0;
		    start.UserContext.G = start.G;
		    start.H = Heuristic(new Point(start.X, start.Y), new Point(end.X, end.Y), inUserContext);
		    start.UserContext.H = start.H;
		    start.F = start.H;
		    start.UserContext.F = start.F;
		    // Resets the start's pellet count so that tentative point totals begin at zero.
		    start.UserContext.Points = 0;

		    _mOpenSet.Add(start);
		    _mOrderedOpenSet.Push(start); //this is where we'll get our next node to search

		    // The start goes into the runtime grid so that _mRuntimeGrid[current].G resolves on
		    // the first expansion.
		    _mRuntimeGrid.Add(start);

		    while (!_mOpenSet.IsEmpty) {
		        // The node with the lowest F, which is G plus the heuristic.
		        var current = _mOrderedOpenSet.Pop();
                if (ReferenceEquals(current, end)) {
                    // Rebuilds the chain from the goal's predecessor back to the start, start
                    // first, then appends the goal itself.
                    LinkedList<TPathNode> pathListe = ReconstructPath(_mCameFrom, _mCameFrom[end.X, end.Y]);
		            pathListe.AddLast(end.UserContext);
                    
                    // Iterates over a copy so that nodes can be removed from the list during the
                    // loop. This drops the start cell from the head of the path.
                    foreach (var item in pathListe.ToList())
                    {
                        if (item.X == start.X && item.Y == start.Y)
                            pathListe.Remove(item);
                    }
                    // Writes a running total along the path: a pellet adds 1 and a super pellet
                    // adds 10. For Pellet, Floor, SuperPellet this gives 1, 1, 11. It overwrites
                    // the tentative Points set during the search.
                    int points = 0;
                    foreach (var item in pathListe) {
                        if (item.TileType == TileType.Pellet)
                            points = points + 1;
                        else if (item.TileType == TileType.SuperPellet)
                            points = points + 10;
                        item.Points = points;
                    }
		           return pathListe;
		        }

		        // Once closed, a node is skipped as a neighbour for the rest of this search, so it
		        // is never reopened.
		        _mOpenSet.Remove(current);
		        _mClosedSet.Add(current);

		        StoreNeighborNodes(current, neighbors); //look around the node we're expanding

				foreach(var neighbourNode in neighbors)
				{
					if(neighbourNode == null)//this neighbor is unavailable, for instance if we're on an edge.
						continue;

				    // Walkability is decided by the user node against the caller's context.
				    if (!neighbourNode.UserContext.IsWalkable(inUserContext)) {
				        continue;
				    }

					if(_mClosedSet.Contains(neighbourNode))//Ignore this item if it has been processed already.
						continue;

				    // The step cost comes from the overridable NeighborDistance, which also
				    // receives the goal node.
				    double tentativeG = _mRuntimeGrid[current].G + NeighborDistance(current, neighbourNode, end, inUserContext);
                        int tempP = 0;
                        if(neighbourNode.UserContext.TileType == TileType.Pellet)
                            tempP = 1;
                        else if(neighbourNode.UserContext.TileType == TileType.SuperPellet)
                            tempP = 10;
                        // The runtime grid stores the same PathNode objects, so this reads the
                        // Points already written onto current's user node.
                        var tentativePoints = _mRuntimeGrid[current].UserContext.Points + tempP;
                    
                    bool tentativeIsBetter, addedToOpenSet = false;

					// A node not yet open always takes the new path. addedToOpenSet is set true
					// exactly in this case, so the node is pushed once, and later improvements go
					// through Update.
					if (!_mOpenSet.Contains(neighbourNode))
					{
				        _mOpenSet.Add(neighbourNode);
						tentativeIsBetter = true;
				        addedToOpenSet = true;
					}
					else if (tentativeG < _mRuntimeGrid[neighbourNode].G)
					{
						tentativeIsBetter = true;
					}
					else
						tentativeIsBetter = false;

					if (tentativeIsBetter)
					{
				        _mCameFrom[neighbourNode.X, neighbourNode.Y] = current;
			            // The guard keeps the runtime grid's Count from growing when a node is
			            // improved more than once.
			            if(!_mRuntimeGrid.Contains(neighbourNode))
			                _mRuntimeGrid.Add(neighbourNode);

			            _mRuntimeGrid[neighbourNode].G = tentativeG;
			            _mRuntimeGrid[neighbourNode].UserContext.G =
			                _mRuntimeGrid[neighbourNode].G;

				        // H is recomputed from the position each time, and F = G + H drives the
				        // queue order.
				        _mRuntimeGrid[neighbourNode].H = Heuristic(
				            new Point(neighbourNode.X, neighbourNode.Y), new Point(end.X, end.Y), inUserContext);
				        _mRuntimeGrid[neighbourNode].UserContext.H =
				            _mRuntimeGrid[neighbourNode].H;

				        _mRuntimeGrid[neighbourNode].F = _mRuntimeGrid[neighbourNode].G +
				                                     _mRuntimeGrid[neighbourNode].H;
				        _mRuntimeGrid[neighbourNode].UserContext.F =
				            _mRuntimeGrid[neighbourNode].F;
                        _mRuntimeGrid[neighbourNode].UserContext.Points = tentativePoints;
				        // A new node is pushed once. An improved node is re-sifted in place
				        // through its Index.
				        if (addedToOpenSet) _mOrderedOpenSet.Push(neighbourNode);
				        else _mOrderedOpenSet.Update(neighbourNode);
				    }
				}
			}
			// The open set ran out without reaching the goal.
			return null;
		}

        /// <summary>
        /// Returns the chain ending at currentNode, listed from the root (the node with no
        /// predecessor) forward.
        /// </summary>
        private LinkedList<TPathNode> ReconstructPath(PathNode[,] cameFrom, PathNode currentNode)
		{
			LinkedList<TPathNode> result = new LinkedList<TPathNode>();

			ReconstructPathRecursive(cameFrom, currentNode, result);
			
			return result;
		}
		
		/// <summary>
		/// Recurses to the root first and appends while unwinding, so earlier nodes come first. The
		/// recursion depth equals the path length.
		/// </summary>
		private void ReconstructPathRecursive(PathNode[,] cameFrom, PathNode currentNode, LinkedList<TPathNode> result)
		{
			var cameFromNode = cameFrom[currentNode.X, currentNode.Y];
			if(cameFromNode != null)
			{
				ReconstructPathRecursive(cameFrom, cameFromNode, result);
				result.AddLast(currentNode.UserContext);
			}
			else
				result.AddLast(currentNode.UserContext);
			
			return;
		}


		/// <summary>
		/// Fills the slots in the order up, left, right, down. Each one wraps across the edge, so
		/// at x=0 the left neighbour is (Width-1, y).
		/// </summary>
		private void StoreNeighborNodes(PathNode inAround, PathNode[] inNeighbors)
		{
			int x = inAround.X, y = inAround.Y;

            if (y > 0) inNeighbors[0] = _mSearchSpace[x, y - 1];
            else inNeighbors[0] = _mSearchSpace[x, Height - 1];

            if (x > 0) inNeighbors[1] = _mSearchSpace[x - 1, y];
            else inNeighbors[1] = _mSearchSpace[Width - 1, y];

			if(x < Width - 1)
				inNeighbors[2] = _mSearchSpace[x+1, y];
            else inNeighbors[2] = _mSearchSpace[0, y];

            if (y < Height - 1) inNeighbors[3] = _mSearchSpace[x, y + 1];
            else inNeighbors[3] = _mSearchSpace[x, 0];
		}
		#endregion

		/// <summary>
		/// Wraps one user cell with its coordinates and search scores. Index belongs to
		/// PriorityQueue, which keeps it equal to the node's heap slot.
		/// </summary>
		public class PathNode : IPathNode<TUserContext>, IComparer<PathNode>, IIndexedObject
		{
		    public PathNode(int inX, int inY, TPathNode inUserContext)
		    {
		        X = inX;
		        Y = inY;
		        UserContext = inUserContext;
		    }

            public TPathNode UserContext { get; internal set; }
            public double G { get; set; }
            public double H { get; set; }
            public double F { get; set; }
            public double Points { get; set; }
            public int Index { get; set; }

            public bool IsWalkable(TUserContext inContext)
            {
                return UserContext.IsWalkable(inContext);
            }

            public int X { get; set; }

            public int Y { get; set; }

		    public TileType TileType { get; set; }

			#region IComparer<PathNode> Members

			/// <summary>
			/// Orders by F ascending. A null x compares equal to anything.
			/// </summary>
			public int Compare(PathNode x, PathNode y)
			{
			    if (x != null && x.F < y.F)
                    return -1;
                if (x != null && x.F > y.F) 
                    return 1;
			    return 0;
			}

		    #endregion
		}

		/// <summary>
		/// A set keyed by grid cell, holding at most one node per cell. Count counts Add and Remove
		/// calls rather than occupied cells, so IsEmpty is only right when each Add is matched by
		/// at most one Remove of a present node.
		/// </summary>
		private class OpenCloseMap 
		{
		    public OpenCloseMap(int inWidth, int inHeight) {
		        _mMap = new PathNode[inWidth, inHeight];
		        Width = inWidth;
		        Height = inHeight;
		    }

            private readonly int Width;
            private readonly int Height;
            private int Count { get; set; }
            readonly PathNode[,] _mMap;

			public PathNode this[PathNode node] 
			{
				get
				{	
				    // Returns the node stored at that node's cell, or null if the cell is empty.
				    return _mMap[node.X, node.Y];
				}
			}

			public bool IsEmpty
			{
				get
				{
					return Count == 0;
				}
			}

			public void Add(PathNode inValue)
			{
				Count++;
				_mMap[inValue.X, inValue.Y] = inValue;
			}

			public bool Contains(PathNode inValue)
			{
				var p = _mMap[inValue.X, inValue.Y];
			    return p != null;
			}

            public void Remove(PathNode inValue)
            {
                Count--;
                _mMap[inValue.X, inValue.Y] = null;
		    }


            /// <summary>
            /// Costs a full Width×Height sweep on every call.
            /// </summary>
            public void Clear()
			{
				Count = 0;
			    for (int x = 0; x < Width; x++) {
			        for (int y = 0; y < Height; y++) {
			            _mMap[x, y] = null;
			        }
			    }
			}
		}
	}
}
