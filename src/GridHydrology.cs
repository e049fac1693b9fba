/*
 * Defines integer grid corners with value equality, boundary edges joining two corners and tagged
 * with an owning cell index, and a binary min-heap of index/elevation pairs. The heap always keeps
 * the lowest elevation at its root. Push appends a node and sifts it up. TryPop takes the root,
 * moves the last node into its place and sifts it down.
 */
using System;
using System.Collections.Generic;

namespace _valmeTia
{
    internal struct GridHydrologyCorner : IEquatable<GridHydrologyCorner>
    {
        public readonly int X;
        public readonly int Y;

        public GridHydrologyCorner(int x, int y)
        {
            X = x;
            Y = y;
        }

        public bool Equals(GridHydrologyCorner other)
        {
            return X == other.X && Y == other.Y;
        }

        public override bool Equals(object obj)
        {
            // Returns false for null or any non-corner object, so only boxed corners reach the
            // typed comparison.
            return obj is GridHydrologyCorner && Equals((GridHydrologyCorner)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Unchecked lets the multiply wrap instead of throwing in a checked build; for
                // example, corner (1, 2) hashes to 397 ^ 2 = 399.
                return (X * 397) ^ Y;
            }
        }
    }

    internal sealed class GridHydrologyBoundaryEdge
    {
        public readonly GridHydrologyCorner Start;
        public readonly GridHydrologyCorner End;
        public readonly int OwnerCell;

        public GridHydrologyBoundaryEdge(int x1, int y1, int x2, int y2, int ownerCell)
        {
            Start = new GridHydrologyCorner(x1, y1);
            End = new GridHydrologyCorner(x2, y2);
            OwnerCell = ownerCell;
        }
    }

    internal struct GridHydrologyHeapNode
    {
        public readonly int Index;
        public readonly double Elevation;

        public GridHydrologyHeapNode(int index, double elevation)
        {
            Index = index;
            Elevation = elevation;
        }
    }

    internal sealed class GridHydrologyMinHeap
    {
        /// <summary>
        /// Array-backed binary tree: the children of slot i sit at 2i+1 and 2i+2, and its parent at
        /// (i-1)/2.
        /// </summary>
        private readonly List<GridHydrologyHeapNode> _items = new List<GridHydrologyHeapNode>();

        public void Push(int index, double elevation)
        {
            var node = new GridHydrologyHeapNode(index, elevation);
            _items.Add(node);
            int child = _items.Count - 1;
            while (child > 0)
            {
                int parent = (child - 1) / 2;
                // Stopping on equal elevations avoids needless swaps, so ties come out in no
                // guaranteed order.
                if (_items[parent].Elevation <= _items[child].Elevation)
                {
                    break;
                }

                var swap = _items[parent];
                _items[parent] = _items[child];
                _items[child] = swap;
                child = parent;
            }
        }

        public bool TryPop(out GridHydrologyHeapNode result)
        {
            // An empty heap yields false and a default node rather than throwing.
            if (_items.Count == 0)
            {
                result = default(GridHydrologyHeapNode);
                return false;
            }

            result = _items[0];
            int lastIndex = _items.Count - 1;
            // With a single item, lastIndex is 0, so the root is overwritten by itself and then
            // removed; the sift loop then exits at once.
            _items[0] = _items[lastIndex];
            _items.RemoveAt(lastIndex);

            int parentIndex = 0;
            while (true)
            {
                int leftIndex = parentIndex * 2 + 1;
                if (leftIndex >= _items.Count)
                {
                    break;
                }

                int rightIndex = leftIndex + 1;
                // Picks the lower child, preferring the left one on ties or when no right child
                // exists.
                int swapIndex = rightIndex < _items.Count && _items[rightIndex].Elevation < _items[leftIndex].Elevation
                    ? rightIndex
                    : leftIndex;

                if (_items[parentIndex].Elevation <= _items[swapIndex].Elevation)
                {
                    break;
                }

                var swap = _items[parentIndex];
                _items[parentIndex] = _items[swapIndex];
                _items[swapIndex] = swap;
                parentIndex = swapIndex;
            }

            return true;
        }
    }
}
