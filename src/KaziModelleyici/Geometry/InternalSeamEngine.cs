using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.KaziModelleyici.Geometry
{
    /// <summary>One seam inside the excavation bottom for each transition: its high edge on the upper zone, its low edge on the lower one.</summary>
    public sealed class InternalSeamEngine
    {
        public void Build(ExcavationGroupModel model, ExcavationSettings settings)
        {
            model.InternalSeams.Clear();
            foreach (ExcavationTransition t in model.Transitions)
            {
                if (t == null || t.UpperEdge.Count < 2 || t.LowerEdge.Count < 2) continue;
                model.InternalSeams.Add(new ExcavationInternalSeam
                {
                    Kind = t.Kind,
                    FromZoneId = t.FromZoneId,
                    ToZoneId = t.ToZoneId,
                    HighEdge = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>(t.UpperEdge),
                    LowEdge = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>(t.LowerEdge),
                    SourceResolutionMode = t.ResolutionMode,
                    ResolutionMode = t.Kind == ExcavationTransitionKind.Step ? "STEP_SEAM" : "SLOPE_SEAM"
                });
            }
        }
    }
}
