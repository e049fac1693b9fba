/*
 * Defines the style data used when styling drawing labels and geometry: small classes for labels,
 * circles, lines, pipe geometry and label offsets, grouped into an InfraStyleSet.
 * InfraStyleManager keeps one static list of style sets and an index into it. Current seeds a
 * default set when the list is empty and resets an out-of-range index to 0, so readers need not
 * call InitDefaultStyles first. ReplaceAll, AddStyle and SetCurrentIndex change that shared state,
 * and InfraStyleLogger writes a set's main values to the command line.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia
{

    /// <summary>
    /// Text appearance applied to MText labels: ACI color, a font name plus bold flag used to
    /// obtain a text style, and text height.
    /// </summary>
    public class InfraLabelStyle
    {
        public short ColorIndex { get; set; } = 7;
        public string FontName { get; set; } = "Arial";
        public bool Bold { get; set; } = false;
        public double Height { get; set; } = 0.25;
    }

    public class InfraCircleStyle
    {
        public short ColorIndex { get; set; } = 7;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public string LineType { get; set; } = "ByLayer";
        /// <summary>
        /// Kept alongside the appearance values; styling existing circles sets only color,
        /// lineweight and linetype, not their radius.
        /// </summary>
        public double Radius { get; set; } = 1.20;     // Baca çemberi yarıçapı

    }

    public class InfraLineStyle
    {
        public short ColorIndex { get; set; } = 7;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        /// <summary>
        /// A linetype name. A blank value makes the circle, line and pipe geometry helpers keep the
        /// entity's current linetype.
        /// </summary>
        public string LineType { get; set; } = "ByLayer";
    }

    /// <summary>
    /// Offset and along-distance numbers for pipe labels and the arrow. The length and slope
    /// offsets default to the opposite sign of the start, end and diameter offsets.
    /// </summary>
    public class InfraPipeOffsetStyle
    {
        public double StartOffset { get; set; } = 0.10;
        public double EndOffset { get; set; } = 0.10;
        public double DiameterOffset { get; set; } = 0.25;
        public double L2DOffset { get; set; } = -0.25; // geçici
        public double L3DOffset { get; set; } = -0.25; // geçici
        public double SlopeOffset { get; set; } = -0.25; // geçici
        public double InvertAlong { get; set; } = 0.60;
        public double ArrowAlong { get; set; } = 0.10;
        public double ArrowOffset { get; set; } = 1.60; // sabit

    }

    /// <summary>
    /// Named bundle of every style group. Each property starts as its own new instance, so two sets
    /// created with new never share a style object.
    /// </summary>
    public class InfraStyleSet
    {
        public string Name { get; set; } = "Default";

        public InfraLabelStyle BacaAdi { get; set; } = new InfraLabelStyle();
        public InfraLabelStyle BacaKapakKotu { get; set; } = new InfraLabelStyle();
        public InfraCircleStyle BacaCember { get; set; } = new InfraCircleStyle();
        public InfraLineStyle BacaLine { get; set; } = new InfraLineStyle();
        public double BacaLeaderLength { get; set; } = 2.20;

        public InfraLabelStyle PipeInvert { get; set; } = new InfraLabelStyle();
        public InfraLabelStyle PipeDiameter { get; set; } = new InfraLabelStyle();
        public InfraLabelStyle PipeLength2D { get; set; } = new InfraLabelStyle();
        public InfraLabelStyle PipeLength3D { get; set; } = new InfraLabelStyle();
        public InfraLabelStyle PipeSlope { get; set; } = new InfraLabelStyle();

        /// <summary>
        /// The class default is Percent, but InitDefaultStyles sets Ratio on the set it builds, so
        /// the seeded default set uses Ratio.
        /// </summary>
        public InfraStyleManager.PipeSlopeDisplayMode PipeSlopeMode { get; set; } = InfraStyleManager.PipeSlopeDisplayMode.Percent;
        public InfraLineStyle PipeArrow { get; set; } = new InfraLineStyle();

        public InfraPipeOffsetStyle PipeOffset { get; set; } = new InfraPipeOffsetStyle();

        public double PipeLabelMaxSpread { get; set; } = 3.0;

        public InfraPipeGeometryStyle PipeGeometry { get; set; } = new InfraPipeGeometryStyle();


    }

    public class InfraPipeGeometryStyle
    {
        public short ColorIndex { get; set; } = 7;                 // 0=ByBlock, 256=ByLayer, 7=beyaz/siyah
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public string LineType { get; set; } = "ByLayer";
        /// <summary>
        /// Layer name stored with the geometry style; the seeded default set assigns the same value
        /// again.
        /// </summary>
        public string LayerName { get; set; } = "1E1_PIPE";
    }


    public static class InfraStyleManager
    {
        /// <summary>
        /// Static, so one list and one current index serve every caller and every open document.
        /// </summary>
        private static readonly List<InfraStyleSet> _styles = new List<InfraStyleSet>();
        private static int _currentIndex = 0;

        public static int CurrentIndex => _currentIndex;

        /// <summary>
        /// This is a read-only wrapper over the live list, so it reflects later ReplaceAll,
        /// AddStyle or InitDefaultStyles calls. Callers cannot add or remove through it but can
        /// still change the sets' properties.
        /// </summary>
        public static IReadOnlyList<InfraStyleSet> Styles => _styles.AsReadOnly();
        /// <summary>
        /// Kept on the manager rather than inside a style set, so switching the current set does
        /// not change it.
        /// </summary>
        public static InfraStyleManager.PipeLengthDisplayMode PipeLengthMode { get; set; } = InfraStyleManager.PipeLengthDisplayMode.ManholeWallToWall;

        public enum PipeLengthDisplayMode
        {
            ManholeWallToWall = 0,
            CenterToCenter = 1
        }

        public enum PipeSlopeDisplayMode
        {
            Percent = 0,
            Ratio = 1,
            Fraction = 2
        }

        // Şu an aktif stil
        public static InfraStyleSet Current
        {
            get
            {
                // An empty list is filled with the default set. Any out-of-range index is reset to
                // 0 before indexing, so the getter never indexes past the list.
                if (_styles.Count == 0) InitDefaultStyles();
                if (_currentIndex < 0 || _currentIndex >= _styles.Count) _currentIndex = 0;
                return _styles[_currentIndex];
            }
        }

        public static void SetCurrentIndex(int index)
        {
            // Out-of-range values are ignored and the current index stays as it was. With three
            // sets, 3 or -1 change nothing, and on an empty list every value is ignored.
            if (index >= 0 && index < _styles.Count)
                _currentIndex = index;
        }

        public static void ReplaceAll(List<InfraStyleSet> styles, int currentIndex)
        {
            // The list is cleared and refilled with the given sets. An empty input reseeds the
            // default set, and an index outside 0..Count-1 falls back to 0; for example, four sets
            // with index 7 make the first set current.
            _styles.Clear();
            _styles.AddRange(styles);

            if (_styles.Count == 0)
            {
                InitDefaultStyles();
                _currentIndex = 0;
                return;
            }

            if (currentIndex < 0 || currentIndex >= _styles.Count)
                _currentIndex = 0;
            else
                _currentIndex = currentIndex;
        }

        public static void AddStyle(InfraStyleSet set, bool makeCurrent = false)
        {
            // The set is appended at the end, and with makeCurrent the index moves to it. Adding
            // to an empty list leaves the index at 0 and stops Current from seeding defaults,
            // because the list is no longer empty.
            _styles.Add(set);
            if (makeCurrent)
                _currentIndex = _styles.Count - 1;
        }

        public static void InitDefaultStyles()
        {
            // Clears every existing set first, so calling this discards all registered sets and
            // leaves a single default set at index 0.
            _styles.Clear();

            // 🔧 Default stil – kırmızı / yeşil iş stili olarak düşünelim
            var set = new InfraStyleSet
            {
                Name = "Default"
            };

            // BACA-ADI
            set.BacaAdi.ColorIndex = 1;           // kırmızı
            set.BacaAdi.FontName = "Swis721 Cn BT";
            set.BacaAdi.Bold = true;
            set.BacaAdi.Height = 0.40;
            // Baca kapaginda aki-kotu yazisi
            set.BacaKapakKotu.ColorIndex = 1;
            set.BacaKapakKotu.FontName = "Swis721 Cn BT";
            set.BacaKapakKotu.Height = 0.35;

            // Baca cemberi/çizgi
            set.BacaCember.ColorIndex = 1;        // 1 = kırmızı
            set.BacaCember.LineWeight = LineWeight.LineWeight040; // 0.40
            set.BacaLine.ColorIndex = 1;
            set.BacaLine.LineWeight = LineWeight.LineWeight025;  // 0.25

            // PIPE-INVERT (aki yazısı)
            set.PipeInvert.ColorIndex = 3;         // 3 = yeşil
            set.PipeInvert.FontName = "Swis721 Cn BT";
            set.PipeInvert.Height = 0.45;

            // Boru çapı
            set.PipeDiameter.ColorIndex = 7;       // beyaz/
            set.PipeDiameter.FontName = "Arial";      // eski stilde Arial Bold 0.35
            set.PipeDiameter.Bold = true;
            set.PipeDiameter.Height = 0.35;

            // Uzunluk & eğim
            set.PipeLength2D.ColorIndex = 2;       // sarı
            set.PipeLength3D.ColorIndex = 2;
            set.PipeSlope.ColorIndex = 2;

            // Aks oku
            set.PipeArrow.ColorIndex = 6;          // magenta
            set.PipeArrow.LineWeight = LineWeight.LineWeight025;  // 0.25mm

            set.PipeGeometry.ColorIndex = 7;        // beyaz/siyah (DXF ile aynı)
            set.PipeGeometry.LineWeight = LineWeight.LineWeight030; // 0.30mm
            set.PipeGeometry.LineType = "ByLayer";
            set.PipeGeometry.LayerName = "1E1_PIPE";

            set.PipeSlopeMode = PipeSlopeDisplayMode.Ratio; // Varsayılan

            _styles.Add(set);
            _currentIndex = 0;
        }


    }

    public static class InfraStyleLogger
    {
        /// <summary>
        /// Builds the whole report in one string and writes it with a single WriteMessage call; a
        /// null title uses the default heading. Interpolated numbers use the current culture, so
        /// decimals may print with a comma on some locales, unlike the invariant output of
        /// InfraNumberFormat.
        /// </summary>
        public static void LogStyleSet(Editor ed, InfraStyleSet s, string title = null)
        {
            if (ed == null || s == null) return;

            var sb = new System.Text.StringBuilder();

            sb.AppendLine("");  
            sb.AppendLine("=======================================");
            sb.AppendLine(title ?? "[STYLE] Kaydedilen stil");
            sb.AppendLine($"Name = {s.Name}");
            sb.AppendLine("---------------------------------------");

            // Baca
            sb.AppendLine("[BACA]");
            sb.AppendLine($"  Adi      : Color={s.BacaAdi.ColorIndex}, H={s.BacaAdi.Height}, Bold={s.BacaAdi.Bold}, Font={s.BacaAdi.FontName}");
            sb.AppendLine($"  Kapak    : Color={s.BacaKapakKotu.ColorIndex}, H={s.BacaKapakKotu.Height}");
            sb.AppendLine($"  Cember   : Color={s.BacaCember.ColorIndex}, LW={s.BacaCember.LineWeight}");
            sb.AppendLine($"  Line     : Color={s.BacaLine.ColorIndex}, LW={s.BacaLine.LineWeight}");

            // Boru
            sb.AppendLine("[BORU]");
            sb.AppendLine($"  Invert   : Color={s.PipeInvert.ColorIndex}, H={s.PipeInvert.Height}, Bold={s.PipeInvert.Bold}, Font={s.PipeInvert.FontName}");
            sb.AppendLine($"  Diameter : Color={s.PipeDiameter.ColorIndex}, H={s.PipeDiameter.Height}, Bold={s.PipeDiameter.Bold}");
            sb.AppendLine($"  L2D      : Color={s.PipeLength2D.ColorIndex}");
            sb.AppendLine($"  L3D      : Color={s.PipeLength3D.ColorIndex}");
            sb.AppendLine($"  Slope    : Color={s.PipeSlope.ColorIndex}");
            sb.AppendLine($"  Arrow    : Color={s.PipeArrow.ColorIndex}, LW={s.PipeArrow.LineWeight}");

            sb.AppendLine("[OFFSET]");
            sb.AppendLine($"  Start={s.PipeOffset.StartOffset}, End={s.PipeOffset.EndOffset}, Dia={s.PipeOffset.DiameterOffset}, " +
              $"L={s.PipeOffset.L2DOffset}, L3D={s.PipeOffset.L3DOffset}, Slope={s.PipeOffset.SlopeOffset}");

            sb.AppendLine($"[PIPE-GEOMETRY]");
            sb.AppendLine($"  Color={s.PipeGeometry.ColorIndex}, " +
              $"LW={s.PipeGeometry.LineWeight}, " +
              $"LT={s.PipeGeometry.LineType}");


            sb.AppendLine("=======================================");


            ed.WriteMessage(sb.ToString());

        }
    }


}
