// Stand-in for Civil 3D's alignment entities: the alignment's legs as lines and arcs, each with one sub-entity.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public enum AlignmentEntityType { Line = 257, Arc = 258, Spiral = 259 }

    public abstract class AlignmentEntity
    {
        internal AlignmentLeg Leg;
        internal double Station0;
        public int EntityId { get; internal set; }
        public abstract AlignmentEntityType EntityType { get; }
        /// <summary>
        /// This is always 1 here, because the stub makes only lines and arcs and never creates a
        /// spiral. In Civil 3D, grouped entities such as spiral-curve-spiral have several
        /// sub-entities.
        /// </summary>
        public int SubEntityCount => 1;
        public AlignmentSubEntity this[int index] => index == 0 ? Sub() : throw new ArgumentOutOfRangeException(nameof(index));
        internal abstract AlignmentSubEntity Sub();
        public Point2d StartPoint => Leg.Start;
        public Point2d EndPoint => Leg.End;
        public double StartStation => Station0;
        public double EndStation => Station0 + Leg.Length;
        public double Length => Leg.Length;
    }

    public abstract class AlignmentSubEntity
    {
        internal AlignmentLeg Leg;
        internal double Station0;
        public Point2d StartPoint => Leg.Start;
        public Point2d EndPoint => Leg.End;
        public double StartStation => Station0;
        public double EndStation => Station0 + Leg.Length;
        public double Length => Leg.Length;
    }

    public class AlignmentSubEntityLine : AlignmentSubEntity
    {
        public double Direction => Math.Atan2(EndPoint.Y - StartPoint.Y, EndPoint.X - StartPoint.X);
    }

    public class AlignmentSubEntityArc : AlignmentSubEntity
    {
        public double Radius => Leg.Radius;
        public Point2d CenterPoint => Leg.Center;
        public bool Clockwise => Leg.Clockwise;
        public double Delta => Leg.Sweep;
    }

    public class AlignmentLine : AlignmentEntity
    {
        public override AlignmentEntityType EntityType => AlignmentEntityType.Line;
        internal override AlignmentSubEntity Sub() => new AlignmentSubEntityLine { Leg = Leg, Station0 = Station0 };
        public double Direction => Math.Atan2(EndPoint.Y - StartPoint.Y, EndPoint.X - StartPoint.X);
    }

    public class AlignmentArc : AlignmentEntity
    {
        public override AlignmentEntityType EntityType => AlignmentEntityType.Arc;
        internal override AlignmentSubEntity Sub() => new AlignmentSubEntityArc { Leg = Leg, Station0 = Station0 };
        public double Radius => Leg.Radius;
        public Point2d CenterPoint => Leg.Center;
        public bool Clockwise => Leg.Clockwise;
        public double Delta => Leg.Sweep;
    }

    /// <summary>The alignment's entities, in station order, numbered from 1; adding or clearing changes the alignment.</summary>
    public class AlignmentEntityCollection : IEnumerable<AlignmentEntity>
    {
        private readonly Alignment _owner;
        internal AlignmentEntityCollection(Alignment owner) { _owner = owner; }

        private List<AlignmentEntity> Items()
        {
            var list = new List<AlignmentEntity>();
            double run = _owner.StartingStation;
            for (int i = 0; i < _owner.Legs.Count; i++)
            {
                var g = _owner.Legs[i];
                AlignmentEntity e = g.IsArc ? (AlignmentEntity)new AlignmentArc() : new AlignmentLine();
                e.Leg = g; e.Station0 = run; e.EntityId = i + 1;
                list.Add(e);
                run += g.Length;
            }
            return list;
        }

        public int Count => _owner.Legs.Count;
        public AlignmentEntity this[int index] => Items()[index];
        public AlignmentEntity EntityAtId(int id) => Items().Find(e => e.EntityId == id);
        public AlignmentEntity EntityAtStation(double station)
        {
            foreach (var e in Items())
                if (station >= e.StartStation - 1e-6 && station <= e.EndStation + 1e-6) return e;
            throw new ArgumentOutOfRangeException(nameof(station));
        }

        public void Clear() => _owner.Legs.Clear();
        public AlignmentLine AddFixedLine(Point3d start, Point3d end)
        {
            _owner.Legs.Add(AlignmentLeg.Line(new Point2d(start.X, start.Y), new Point2d(end.X, end.Y)));
            return (AlignmentLine)Items()[_owner.Legs.Count - 1];
        }
        public AlignmentArc AddFixedCurve(Point3d start, Point3d middle, Point3d end)
        {
            _owner.Legs.Add(AlignmentLeg.ArcThrough(new Point2d(start.X, start.Y), new Point2d(middle.X, middle.Y), new Point2d(end.X, end.Y)));
            return (AlignmentArc)Items()[_owner.Legs.Count - 1];
        }

        public IEnumerator<AlignmentEntity> GetEnumerator() => Items().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
