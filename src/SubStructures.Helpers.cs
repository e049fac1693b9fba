/*
 * Helper types and shared state for the SubStructures form: per-block manhole shape info kept in a
 * static cache, metadata records for dynamic profiles, a double-buffered grid, a layer show/hide
 * routine driven by a context struct, and two samplers that read TIN surface elevations at a
 * point. Each sampler call opens its own transaction on the active document's database and returns
 * null when no elevation can be read. Closing the related table form brings this form back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.OleDb;


using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;

using Application = System.Windows.Forms.Application; // Çakışmayı önlemek için alias

using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil; // CivilDocument için

namespace _valmeTia
{
    public partial class SubStructures : Form
    {
        /// <summary>
        /// Holds whether a block has a solid plus its body and cap outlines; instances are stored
        /// in the static cache keyed by block ObjectId.
        /// </summary>
        private class ManholeBlockInfo
        {
            public bool HasSolid;
            public Polyline BodyPolyline;
            public Polyline CapPolyline;
        }

        /// <summary>
        /// String fields start empty and lists start as empty lists, so readers of a fresh instance
        /// need no null checks.
        /// </summary>
        private sealed class DynamicProfileMeta
        {
            public string ProfileId = "";
            public string HatHandle = "";
            public string ReferenceEntityHandle = "";
            public List<string> SurfaceHandles = new List<string>();
            public List<string> EntityHandles = new List<string>();
            public double OriginX;
            public double OriginY;
            public double GridY;
            public double GridX;
            public double FrameTextScale;
            public double TextScale;
            public double VerticalExaggeration;
            public double BandTitleTextScale;
            public double TerrainSampleInterval;
            public bool ExtendManholes;
            public double ReferenceMinX;
            public double ReferenceMinY;
        }

        public class DoubleBufferedDataGridView : DataGridView
        {
            public DoubleBufferedDataGridView()
            {
                this.DoubleBuffered = true;
                // OptimizedDoubleBuffer paints off-screen and AllPaintingInWmPaint skips the
                // separate background erase, which together reduce flicker; UpdateStyles applies
                // the new styles immediately.
                this.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
                this.UpdateStyles();
            }
        }

        private AltyapiTabloFormu _altyapiForm;

        /// <summary>
        /// Clearing the reference lets a new table form be created later; the IsDisposed check
        /// prevents calling Show on a disposed form, which would throw.
        /// </summary>
        private void OnAltyapiFormClosed(object s, FormClosedEventArgs args)
        {
            _altyapiForm = null;
            if (!this.IsDisposed)
            {
                this.Show();
                this.BringToFront();
                this.Activate();
            }
        }

        public static SubStructures CurrentForm = null; // Dışarıdan erişim için
        /// <summary>
        /// The comparer is case-insensitive, so prefixes "MH" and "mh" share one counter; being
        /// static, counts persist across form instances.
        /// </summary>
        public static Dictionary<string, int> GlobalManholePrefixCounters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private static readonly string[] _pipeInfoLayersToHide =
        {
            "1E1_PipeInfoset_Length2D",
            "1E1_PipeInfoset_Length3D",
            "1E1_PipeInfoset_Slopes"
        };

        /// <summary>
        /// Static, so entries outlive any single form instance and nothing here removes them.
        /// </summary>
        private static readonly Dictionary<ObjectId, ManholeBlockInfo> _manholeBlockCache
            = new Dictionary<ObjectId, ManholeBlockInfo>();


        // Katmanı görünürlüğe göre açar/kapatır ve dondurur/çözer
        private static void SetLayerVisibility(
            string layerName,
            ref LayerVisibilityContext a)
        {
            // Unknown layer names are skipped silently rather than raising an error.
            if (!a.lt.Has(layerName)) return;
            var id = a.lt[layerName];
            // The layer is opened for write inside the caller's transaction, so changes only stick
            // if the caller commits it.
            var lr = (LayerTableRecord)a.tr.GetObject(id, OpenMode.ForWrite);
            lr.IsOff = !a.visible;
            // Off and frozen move together: visible=false gives IsOff=true and IsFrozen=true,
            // visible=true clears both.
            lr.IsFrozen = !a.visible;
        }

        /// <summary>
        /// Bundles the layer table, the open transaction and the target state, so one value can be
        /// passed by ref for each layer name.
        /// </summary>
        private struct LayerVisibilityContext
        {
            public LayerTable lt;
            public Transaction tr;
            public bool visible;
        }

        // Yüzeyden kot okuma (yüzey yoksa null)
        private sealed class SurfaceElevationSampler
        {
            public SurfaceInfo sInfo;

            internal double? GetElevation(Point3d pt)
            {
                var doc = acApp.DocumentManager.MdiActiveDocument;
                var db = doc.Database;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Returning inside the using block still disposes the transaction; a null
                    // surface id yields null without any lookup.
                    if (sInfo.SurfaceId == ObjectId.Null)
                        return null;

                    var obj = tr.GetObject(sInfo.SurfaceId, OpenMode.ForRead, false);
                    // Surfaces that are not TIN surfaces fail this cast and fall through to the
                    // final null.
                    var tin = obj as TinSurface;
                    if (tin != null)
                    {
                        try
                        {
                            // Any exception thrown by the elevation lookup is turned into null
                            // instead of propagating.
                            return tin.FindElevationAtXY(pt.X, pt.Y);
                        }
                        catch
                        {
                            return null;
                        }
                    }
                }
                return null;
            }
        }

        // Yüzeyden kot okuma (tüm hatalar yutulur)
        private sealed class SafeSurfaceElevationSampler
        {
            public SurfaceInfo sInfo;

            /// <summary>
            /// There is no check for a null surface id here; instead the outer catch turns any
            /// failure, including a missing active document or an unopenable id, into null.
            /// </summary>
            internal double? TryGetElevation(Point3d pt)
            {
                try
                {
                    var doc = acApp.DocumentManager.MdiActiveDocument;
                    var db = doc.Database;

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var obj = tr.GetObject(sInfo.SurfaceId, OpenMode.ForRead, false);
                        var tin = obj as TinSurface;
                        if (tin != null)
                        {
                            try
                            {
                                return tin.FindElevationAtXY(pt.X, pt.Y);
                            }
                            catch
                            {
                                return null;
                            }
                        }
                    }
                }
                catch
                {
                }
                return null;
            }
        }
    }
}
