// Stand-in for AutoCAD's Editor: messages go to the host's output; each prompt prints its message and takes the
// next input line (see README: "x,y[,z]" for a point, a handle in hex for an object, handles or ALL for a
// selection, a keyword, a number or text; an empty line is Enter, "*cancel*" or the end of input is Esc).
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        private ObjectId[] _implied = new ObjectId[0];
        internal Editor(Document document) { Document = document; }

        public Document Document { get; }
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        /// <summary>
        /// Always true here, whereas in AutoCAD it is false while a command or prompt is active.
        /// </summary>
        public bool IsQuiescent => true;

        /// <summary>
        /// Nothing in this class raises PointMonitor, which AutoCAD raises as the cursor moves over
        /// the drawing.
        /// </summary>
        public event PointMonitorEventHandler PointMonitor;

        public void WriteMessage(string message) => StandIn.Host.Print(message);
        public void WriteMessage(string format, params object[] args)
            => StandIn.Host.Print(args == null || args.Length == 0 ? format : string.Format(format, args));

        /// <summary>Runs a command synchronously; the values after its name answer its prompts.</summary>
        public void Command(params object[] parameter) { if (parameter != null && parameter.Length > 0) StandIn.Host.RunNested(parameter); }
        /// <summary>
        /// The dialog argument is ignored and nothing is hidden, whereas AutoCAD hides the modal
        /// dialog until the interaction is disposed.
        /// </summary>
        public EditorUserInteraction StartUserInteraction(System.Windows.Forms.Control modalDialog) => new EditorUserInteraction();
        /// <summary>
        /// Regen through ZoomExtents have empty bodies, so nothing is regenerated, redrawn or
        /// zoomed, where AutoCAD updates the display.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
        public void UpdateTiledViewportsFromDatabase() { }
        public void PostCommandPrompt() { }
        public void ZoomExtents() { }
        private ViewTableRecord _view = new ViewTableRecord();
        public ViewTableRecord GetCurrentView() => (ViewTableRecord)_view.Clone();
        public void SetCurrentView(ViewTableRecord view) => _view = (ViewTableRecord)view.Clone();

        private static string Ask(string message, KeywordCollection keywords = null)
        {
            string text = message ?? "";
            if (keywords != null && keywords.Count > 0 && text.IndexOf('[') < 0) text += " " + keywords.GetDisplayString(true);
            return StandIn.Host.ReadInput(text);
        }

        private static bool IsCancel(string line) => line == null || line.Trim().Equals("*cancel*", StringComparison.OrdinalIgnoreCase);

        internal static bool TryParsePoint(string s, out Point3d p)
        {
            p = Point3d.Origin;
            if (s == null) return false;
            var parts = s.Trim().Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message, options.Keywords);
                if (IsCancel(line)) return new PromptPointResult(PromptStatus.Cancel, null, Point3d.Origin);
                if (line.Trim().Length == 0) return new PromptPointResult(PromptStatus.None, "", Point3d.Origin);
                string kw = options.Keywords.Match(line.Trim());
                if (kw != null) return new PromptPointResult(PromptStatus.Keyword, kw, Point3d.Origin);
                Point3d p;
                if (TryParsePoint(line, out p)) return new PromptPointResult(PromptStatus.OK, null, p);
                if (options.AllowArbitraryInput) return new PromptPointResult(PromptStatus.Keyword, line.Trim(), Point3d.Origin);
                WriteLine("Invalid point.");
            }
        }

        /// <summary>One sample with the next typed point (a click there); Esc or Enter cancels the drag.</summary>
        public PromptResult Drag(Jig jig)
        {
            if (jig.Sample(new JigPrompts(this)) == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel, null);
            jig.Draw();
            return new PromptResult(PromptStatus.OK, null);
        }

        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptCornerOptions(message, basePoint));
        public PromptPointResult GetCorner(PromptCornerOptions options) => GetPoint(options);

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message, options.Keywords);
                if (IsCancel(line)) return new PromptEntityResult(PromptStatus.Cancel, null, ObjectId.Null, Point3d.Origin);
                if (line.Trim().Length == 0) return new PromptEntityResult(options.AllowNone ? PromptStatus.None : PromptStatus.Error, "", ObjectId.Null, Point3d.Origin);
                string kw = options.Keywords.Match(line.Trim());
                if (kw != null) return new PromptEntityResult(PromptStatus.Keyword, kw, ObjectId.Null, Point3d.Origin);
                Point3d picked;
                var id = Pick(line, out picked);
                if (id.IsNull) { WriteLine("*Invalid selection*"); continue; }
                if (!options.Allows(id.GetObject(OpenMode.ForRead))) { WriteLine(options.RejectMessage ?? "*Invalid selection*"); continue; }
                return new PromptEntityResult(PromptStatus.OK, null, id, picked);
            }
        }

        /// <summary>
        /// No block nesting is followed: the picked top-level entity comes back, where AutoCAD
        /// returns the innermost entity with its containers and transform.
        /// </summary>
        public PromptEntityResult GetNestedEntity(string message) => GetEntity(message);
        public PromptEntityResult GetNestedEntity(PromptNestedEntityOptions options) => GetEntity(options);

        /// <summary>A handle in hex, or a point: the nearest entity in model space to it.</summary>
        private ObjectId Pick(string line, out Point3d picked)
        {
            picked = Point3d.Origin;
            var db = Document.Database;
            Point3d p;
            if (TryParsePoint(line, out p))
            {
                picked = p;
                // Any typed point picks the nearest model-space entity however far away it is,
                // where AutoCAD only picks an object under the pick box.
                ObjectId best = ObjectId.Null; double bestD = double.MaxValue;
                foreach (var id in ModelSpace())
                {
                    var e = id.GetObject(OpenMode.ForRead) as Entity;
                    double d = StandIn.Host.DistanceTo(e, p);
                    if (d < bestD) { bestD = d; best = id; }
                }
                return best;
            }
            long h;
            ObjectId found;
            if (long.TryParse(line.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out h) && db.TryGetObjectId(new Handle(h), out found) && !found.IsErased && found.GetObject(OpenMode.ForRead) is Entity)
            {
                var e = (Entity)found.GetObject(OpenMode.ForRead);
                var ext = e.GeometricExtents;
                picked = ext.MinPoint;
                if (e is Curve c) { try { picked = c.StartPoint; } catch { } }
                return found;
            }
            return ObjectId.Null;
        }

        private IEnumerable<ObjectId> ModelSpace()
        {
            var bt = (BlockTable)Document.Database.BlockTableId.GetObject(OpenMode.ForRead);
            return (BlockTableRecord)bt[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForRead);
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string line = Ask(options.MessageForAdding ?? "Select objects:", options.Keywords);
            if (IsCancel(line)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var ids = new List<ObjectId>();
            if (line.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase))
                return SelectAll(filter);
            foreach (var token in line.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Point3d picked;
                var id = Pick(token, out picked);
                if (id.IsNull) continue;
                if (filter != null && !filter.Matches((Entity)id.GetObject(OpenMode.ForRead))) continue;
                if (!ids.Contains(id)) ids.Add(id);
                if (options.SingleOnly) break;
            }
            WriteLine(ids.Count + " found");
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ids = new List<ObjectId>();
            foreach (var id in ModelSpace())
                if (filter == null || filter.Matches((Entity)id.GetObject(OpenMode.ForRead))) ids.Add(id);
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptSelectionResult SelectImplied()
            => _implied.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(new List<ObjectId>(_implied)));
        public void SetImpliedSelection(ObjectId[] ids) => _implied = ids ?? new ObjectId[0];
        public void SetImpliedSelection(SelectionSet set) => _implied = set == null ? new ObjectId[0] : set.GetObjectIds();

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions options)
        {
            string line = Ask(options.Message, options.Keywords);
            if (IsCancel(line)) return new PromptResult(PromptStatus.Cancel, null);
            if (line.Length == 0 && options.UseDefaultValue) return new PromptResult(PromptStatus.OK, options.DefaultValue);
            string kw = options.Keywords.Match(line.Trim());
            if (kw != null) return new PromptResult(PromptStatus.Keyword, kw);
            return new PromptResult(PromptStatus.OK, options.AllowSpaces ? line : line.Trim());
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var o = new PromptKeywordOptions(message);
            foreach (var k in globalKeywords) o.Keywords.Add(k);
            return GetKeywords(o);
        }
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message, options.Keywords);
                if (IsCancel(line)) return new PromptResult(PromptStatus.Cancel, null);
                if (line.Trim().Length == 0)
                {
                    if (!string.IsNullOrEmpty(options.Keywords.Default)) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    return new PromptResult(PromptStatus.None, "");
                }
                string kw = options.Keywords.Match(line.Trim());
                if (kw != null) return new PromptResult(PromptStatus.OK, kw);
                if (options.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, line.Trim());
                WriteLine("Invalid option keyword.");
            }
        }

        private PromptDoubleResult AskDouble(PromptDoubleOptions options, bool angle)
        {
            while (true)
            {
                string line = Ask(options.Message, options.Keywords);
                if (IsCancel(line)) return new PromptDoubleResult(PromptStatus.Cancel, null, 0);
                if (line.Trim().Length == 0)
                    return options.UseDefaultValue ? new PromptDoubleResult(PromptStatus.OK, null, options.DefaultValue) : new PromptDoubleResult(PromptStatus.None, "", 0);
                string kw = options.Keywords.Match(line.Trim());
                if (kw != null) return new PromptDoubleResult(PromptStatus.Keyword, kw, 0);
                double v;
                if (!double.TryParse(line.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { WriteLine("Requires numeric value."); continue; }
                if (!options.AllowNegative && v < 0) { WriteLine("Value must be positive."); continue; }
                if (!options.AllowZero && v == 0) { WriteLine("Value must be nonzero."); continue; }
                // Angles are read as degrees and turned into radians with no regard for ANGBASE,
                // ANGDIR or the angle units, which AutoCAD applies.
                return new PromptDoubleResult(PromptStatus.OK, null, angle ? v * Math.PI / 180.0 : v);
            }
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions options) => AskDouble(options, false);
        public PromptDoubleResult GetDistance(string message) => GetDistance(new PromptDistanceOptions(message));
        /// <summary>
        /// Only a typed number is accepted here; AutoCAD also takes the distance from picked
        /// points.
        /// </summary>
        public PromptDoubleResult GetDistance(PromptDistanceOptions options) => AskDouble(options, false);
        public PromptDoubleResult GetAngle(string message) => GetAngle(new PromptAngleOptions(message));
        public PromptDoubleResult GetAngle(PromptAngleOptions options) => AskDouble(options, true);

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message, options.Keywords);
                if (IsCancel(line)) return new PromptIntegerResult(PromptStatus.Cancel, null, 0);
                if (line.Trim().Length == 0)
                    return options.UseDefaultValue ? new PromptIntegerResult(PromptStatus.OK, null, options.DefaultValue) : new PromptIntegerResult(PromptStatus.None, "", 0);
                string kw = options.Keywords.Match(line.Trim());
                if (kw != null) return new PromptIntegerResult(PromptStatus.Keyword, kw, 0);
                int v;
                if (!int.TryParse(line.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) { WriteLine("Requires an integer value."); continue; }
                if (v < options.LowerLimit || v > options.UpperLimit) { WriteLine("Value out of range."); continue; }
                if (!options.AllowNegative && v < 0) { WriteLine("Value must be positive."); continue; }
                if (!options.AllowZero && v == 0) { WriteLine("Value must be nonzero."); continue; }
                return new PromptIntegerResult(PromptStatus.OK, null, v);
            }
        }

        private static void WriteLine(string s) => StandIn.Host.Print("\n" + s);
    }
}
