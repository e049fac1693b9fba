// Stand-in for AutoCAD's RXObject: only the class lookup the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public abstract class RXObject
    {
        public static RXClass GetClass(Type type) => RXClass.GetClass(type);
        public virtual object Clone() => MemberwiseClone();
    }
}
