// Stand-in for Civil 3D's alignment entities: the alignment's legs as lines, each with one line sub-entity.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public enum AlignmentEntityType { Line = 257, Arc = 258, Spiral = 259 }

    public abstract class AlignmentEntity
    {
        public int EntityId { get; protected set; }
        public abstract AlignmentEntityType EntityType { get; }
        public abstract int SubEntityCount { get; }
        public abstract AlignmentSubEntity this[int index] { get; }
    }

    public abstract class AlignmentSubEntity
    {
        public double StartStation { get; protected set; }
        public double EndStation { get; protected set; }
        public double Length => EndStation - StartStation;
    }

    public class AlignmentSubEntityLine : AlignmentSubEntity
    {
        internal AlignmentSubEntityLine(Point2d start, Point2d end, double startStation)
        {
            StartPoint = start; EndPoint = end; StartStation = startStation; EndStation = startStation + start.DistanceTo(end);
        }
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
        public double Direction => Math.Atan2(EndPoint.Y - StartPoint.Y, EndPoint.X - StartPoint.X);
    }

    public class AlignmentLine : AlignmentEntity
    {
        private readonly AlignmentSubEntityLine _sub;
        internal AlignmentLine(int id, Point2d start, Point2d end, double startStation)
        {
            EntityId = id; _sub = new AlignmentSubEntityLine(start, end, startStation);
        }
        public override AlignmentEntityType EntityType => AlignmentEntityType.Line;
        public override int SubEntityCount => 1;
        public override AlignmentSubEntity this[int index] => index == 0 ? _sub : throw new ArgumentOutOfRangeException(nameof(index));
        public Point2d StartPoint => _sub.StartPoint;
        public Point2d EndPoint => _sub.EndPoint;
        public double StartStation => _sub.StartStation;
        public double EndStation => _sub.EndStation;
        public double Length => _sub.Length;
        public double Direction => _sub.Direction;
    }

    public class AlignmentEntityCollection : IEnumerable<AlignmentEntity>
    {
        private readonly List<AlignmentEntity> _items;
        internal AlignmentEntityCollection(List<AlignmentEntity> items) { _items = items; }
        public int Count => _items.Count;
        public AlignmentEntity this[int index] => _items[index];
        public AlignmentEntity EntityAtId(int id) => _items.Find(e => e.EntityId == id);
        public AlignmentEntity EntityAtStation(double station)
        {
            foreach (var e in _items)
                if (station >= e[0].StartStation - 1e-6 && station <= e[0].EndStation + 1e-6) return e;
            throw new ArgumentOutOfRangeException(nameof(station));
        }
        public IEnumerator<AlignmentEntity> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
