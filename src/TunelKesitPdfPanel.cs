/*
 * Plain data containers for one tunnel section preview: points, styled polylines, positioned
 * texts, and the section record that owns lists of them. Constructors fill in defaults and create
 * every list, and the list properties have private setters, so code such as the exporter's cloning
 * can enumerate them without checking the lists for null.
 */
using System.Collections.Generic;
using System.Drawing;

namespace _valmeTia
{
    /// <summary>
    /// A value type, so copying a list of points copies the coordinates instead of sharing objects.
    /// </summary>
    internal struct SectionPreviewPoint
    {
        public double X;
        public double Y;

        public SectionPreviewPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    internal sealed class SectionPreviewPath
    {
        public List<SectionPreviewPoint> Points { get; private set; }
        public int Argb { get; set; }
        public float Width { get; set; }
        public float LineWeightMm { get; set; }
        public bool Closed { get; set; }
        public string Role { get; set; }

        /// <summary>
        /// Defaults: an empty point list, silver colour, width 1.2 and line weight 0.
        /// </summary>
        public SectionPreviewPath()
        {
            Points = new List<SectionPreviewPoint>();
            Argb = Color.Silver.ToArgb();
            Width = 1.2f;
            LineWeightMm = 0f;
            Role = string.Empty;
        }
    }

    internal sealed class SectionPreviewText
    {
        public string Text { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public int Argb { get; set; }
        public string Role { get; set; }
        public bool HasExtents { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }

        /// <summary>
        /// Defaults: empty text and role, height 0.15 and white colour; HasExtents and the Min/Max
        /// fields keep their zero values until set.
        /// </summary>
        public SectionPreviewText()
        {
            Text = string.Empty;
            Role = string.Empty;
            Height = 0.15;
            Argb = Color.White.ToArgb();
        }
    }

    internal sealed class SectionPreviewData
    {
        public double Station { get; set; }
        public string DisplayName { get; set; }
        public string TypeName { get; set; }
        public double DesignArea { get; set; }
        public double ActualArea { get; set; }
        public double AnnotationScale { get; set; }
        public double AntetAppliedShiftY { get; set; }
        public int LayoutColumns { get; set; }
        public int LayoutRows { get; set; }
        public double LayoutGap { get; set; }
        public List<List<SectionPreviewPoint>> DesignPaths { get; private set; }
        public List<List<SectionPreviewPoint>> ActualPaths { get; private set; }
        public List<SectionPreviewPath> DrawingPaths { get; private set; }
        public List<SectionPreviewText> DrawingTexts { get; private set; }

        /// <summary>
        /// Defaults: annotation scale 1, one layout column, zero rows, gap 10, and empty lists for
        /// all four path and text collections.
        /// </summary>
        public SectionPreviewData()
        {
            DisplayName = string.Empty;
            TypeName = string.Empty;
            AnnotationScale = 1d;
            AntetAppliedShiftY = 0d;
            LayoutColumns = 1;
            LayoutRows = 0;
            LayoutGap = 10d;
            DesignPaths = new List<List<SectionPreviewPoint>>();
            ActualPaths = new List<List<SectionPreviewPoint>>();
            DrawingPaths = new List<SectionPreviewPath>();
            DrawingTexts = new List<SectionPreviewText>();
        }

        /// <summary>
        /// True when the styled drawing paths or the drawing texts hold at least one item; the
        /// design and actual paths are not counted.
        /// </summary>
        public bool HasDrawingObjectPreview
        {
            get { return DrawingPaths.Count > 0 || DrawingTexts.Count > 0; }
        }
    }
}
