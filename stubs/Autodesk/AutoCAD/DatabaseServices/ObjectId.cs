// Stand-in for AutoCAD's ObjectId: a reference to an object held in an in-memory Database.
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        internal readonly DBObject Target;
        internal ObjectId(DBObject target) { Target = target; }

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Target == null;
        public bool IsValid => Target != null;
        public bool IsErased => Target != null && Target.IsErased;
        public bool IsEffectivelyErased => IsErased;
        public bool IsResident => Target != null;
        public Database Database => Target?.Database;
        public Handle Handle => Target == null ? new Handle(0) : Target.Handle;
        public RXClass ObjectClass => Target == null ? null : RXClass.GetClass(Target.GetType());
        public IntPtr OldIdPtr => new IntPtr(Handle.Value);

        public DBObject GetObject(OpenMode mode) => GetObject(mode, false);
        /// <summary>
        /// GetObject here returns the object whatever the open mode and needs no transaction, while
        /// AutoCAD's throws when no transaction is active and opens the object for read or write as
        /// asked.
        /// </summary>
        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            if (Target == null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            if (Target.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            return Target;
        }
        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => GetObject(mode, openErased);
        public DBObject Open(OpenMode mode) => GetObject(mode);

        public bool Equals(ObjectId o) => ReferenceEquals(Target, o.Target);
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => Target == null ? 0 : Target.Handle.Value.GetHashCode();
        public int CompareTo(ObjectId o) => Handle.Value.CompareTo(o.Handle.Value);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Handle.Value + ")";
    }
}
