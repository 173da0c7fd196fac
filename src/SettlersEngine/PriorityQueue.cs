/*
 * Binary min-heap stored in a flat list, where the parent of slot i is (i-1)/2 and its children
 * are 2i+1 and 2i+2. Items carry their own Index, and every swap rewrites it so that it always
 * matches the item's slot. This lets Update find a changed item without searching. Ordering comes
 * from the supplied IComparer through OnCompare, so the smallest item sits at slot 0.
 */
using System;
using System.Collections.Generic;
using GhostlyAi;

namespace SettlersEngine
{

    internal class PriorityQueue<T> 
        where T : IIndexedObject
    {
        protected IComparer<T> mComparer;
        protected List<T> InnerList = new List<T>();

        public PriorityQueue()
            : this(Comparer<T>.Default)
        {
        }

        public PriorityQueue(IComparer<T> comparer)
        {
            mComparer = comparer;
        }

        /// <summary>
        /// Presizes the list so that pushes up to capacity do not reallocate.
        /// </summary>
        public PriorityQueue(IComparer<T> comparer, int capacity)
        {
            mComparer = comparer;
            InnerList.Capacity = capacity;
        }
        /// <summary>
        /// Swaps two slots and rewrites both Index values, keeping each item's Index equal to its
        /// position.
        /// </summary>
        protected void SwitchElements(int i, int j)
        {
            var h = InnerList[i];
            InnerList[i] = InnerList[j];
            InnerList[j] = h;

            InnerList[i].Index = i;
            InnerList[j].Index = j;
        }

        /// <summary>
        /// Compares the items in two slots. It is virtual so a subclass can change the ordering.
        /// </summary>
        protected virtual int OnCompare(int i, int j)
        {
            return mComparer.Compare(InnerList[i], InnerList[j]);
        }
		/// <summary>
		/// returns index of new item
		/// </summary>
        public int Push(T item)
        {
            // Appends the item, then sifts it up while it compares smaller than its parent. For
            // example, pushing into a 3-item heap starts at p=3 and compares it with parent slot
            // 1.
            int p = InnerList.Count;
            item.Index = InnerList.Count;
            InnerList.Add(item);
            do
            {
                if (p == 0)
                    break; // if the new item is the top of the heap, we can't go any further
                int p2 = (p - 1) / 2; //find the parent of the last item in the list
                if (OnCompare(p, p2) < 0) //compare the last indexed item with i
                {
                    SwitchElements(p, p2);
                    p = p2;
                }
                else break;
            } while (true);
            return p;
        }

        public T Pop()
        {
            // Throws on an empty queue, because the list indexer is read before any check.
            var result = InnerList[0];
            int p = 0, p2, p3;
            // Moves the last item to the root, then sifts it down, at each step swapping with
            // whichever child compares smaller. With a single item, that item is copied onto
            // itself and then removed, and its Index ends as -1.
            InnerList[0] = InnerList[InnerList.Count - 1];
            InnerList[0].Index = 0;
            InnerList.RemoveAt(InnerList.Count - 1);
            result.Index = -1;
            do
            {
                p3 = p;
                p2 = (2 * p) + 1;

                var p4 = (2 * p) + 2;

                if (InnerList.Count > p2 && OnCompare(p, p2) > 0) p = p2;
                if (InnerList.Count > p4 && OnCompare(p, p4) > 0) p = p4;
                if (p == p3) break;
                SwitchElements(p, p3);
            } while (true);
            return result;
        }

        public void Update(T item)
        {
            var count = InnerList.Count;
            // The item must still be in the heap with a correct Index. For an item at slot 5, the
            // parent checked first is slot 2.
            var step = (item.Index - 1) / 2;
            // Moves the item through the heap, first up while its parent compares greater, then
            // down while its smaller child compares smaller.
            while (item.Index > 0 && OnCompare(step, item.Index) > 0)
            {
                SwitchElements(step, item.Index);
                step = (item.Index - 1) / 2;
            }
            step = 2 * item.Index + 1;
            // Picks the smaller of the two children. For slot 2 these are slots 5 and 6.
            if (step + 1 < count && OnCompare(step + 1, step) < 0) step++;
            while (step < count && OnCompare(step, item.Index) < 0)
                {
                    SwitchElements(step, item.Index);
                    step = 2 * item.Index + 1;
                    if (step + 1 < count && OnCompare(step + 1, step) < 0) step++;
                }
        }

        public T Peek()
        {
            // Returns default(T) when empty instead of throwing, unlike Pop.
            return InnerList.Count > 0 ? InnerList[0] : default(T);
        }

        public void Clear()
        {
            InnerList.Clear();
        }

        public int Count
        {
            get
            {
                return InnerList.Count;
            }
        }
    }
}
