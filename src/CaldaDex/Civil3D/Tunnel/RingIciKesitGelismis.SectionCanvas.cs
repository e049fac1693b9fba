/*
 * Holds the state of a WinForms control that draws one RingSection with its Parameters: label and
 * derived-point toggles, plus zoom scale, view centre, pan offsets and mouse-drag state. The
 * constructor turns on double-buffered user painting and repaint on resize. Fit raises the refit
 * flag before the next repaint.
 */
using System.Drawing;
using System.Windows.Forms;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using Geo = Autodesk.AutoCAD.Geometry;

namespace CaldaDex.Civil3D.Tunnel
{
    public sealed partial class RingIciKesitGelismis
    {
        private sealed partial class SectionCanvas : Control
        {
            public RingSection Section;
            public Parameters Settings;
            public bool ShowLabels;
            public bool ShowDerived = true;
            private double scale = 55.0;
            private double centerX, centerZ;
            private bool pendingFit = true;
            private double panX, panY;
            private bool dragging;
            private Point mouse;
            private readonly Font font = new Font("Segoe UI", 9f);
            private readonly Font small = new Font("Segoe UI", 8f);

            public SectionCanvas()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                TabStop = true;
            }
            /// <summary>
            /// Zeroes both pan offsets, sets pendingFit, then invalidates so a repaint follows.
            /// </summary>
            public void Fit() { pendingFit = true; panX = panY = 0.0; Invalidate(); }
        }
    }
}
