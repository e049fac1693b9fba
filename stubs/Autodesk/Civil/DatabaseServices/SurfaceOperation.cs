// Stand-in for Civil 3D's SurfaceOperation: one step of a surface's definition, replayed on rebuild.
using System;

namespace Autodesk.Civil.DatabaseServices
{
    public abstract class SurfaceOperation
    {
        internal SurfaceOperationCollection Owner;
        private bool _enabled = true;

        public Guid Guid { get; private set; } = Guid.NewGuid();
        public bool Enabled { get => _enabled; set { _enabled = value; Owner?.Surface.Changed(); } }

        internal abstract void Apply(SurfaceRebuild r);
        /// <summary>The same operation for another surface's definition.</summary>
        internal SurfaceOperation Copy() { var c = (SurfaceOperation)MemberwiseClone(); c.Owner = null; c.Guid = Guid.NewGuid(); return c; }

        public void MoveToTop() => Owner.Move(this, 0);
        public void MoveToBottom() => Owner.Move(this, Owner.Count - 1);
        public void MoveUp() => Owner.Move(this, Math.Max(0, Owner.IndexOf(this) - 1));
        public void MoveDown() => Owner.Move(this, Math.Min(Owner.Count - 1, Owner.IndexOf(this) + 1));
    }
}
