// Stand-in for Civil 3D's StylesRoot (CivilDocument.Styles): the drawing's style collections.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class StylesRoot
    {
        internal StylesRoot(Database db)
        {
            PointStyles = new PointStyleCollection(db);
            SurfaceStyles = new SurfaceStyleCollection(db);
            AlignmentStyles = new AlignmentStyleCollection(db);
            ProfileStyles = new ProfileStyleCollection(db);
            ProfileViewStyles = new ProfileViewStyleCollection(db);
            BandStyles = new BandStylesRoot(db);
            ProfileViewBandSetStyles = new ProfileViewBandSetStyleCollection(db);
            SectionViewBandSetStyles = new SectionViewBandSetStyleCollection(db);
            SectionStyles = new SectionStyleCollection(db);
            SectionViewStyles = new SectionViewStyleCollection(db);
            SampleLineStyles = new SampleLineStyleCollection(db);
            MarkerStyles = new MarkerStyleCollection(db);
            LabelStyles = new LabelStylesRoot(db);
            LabelSetStyles = new LabelSetStylesRoot(db);
        }
        public PointStyleCollection PointStyles { get; }
        public SurfaceStyleCollection SurfaceStyles { get; }
        public AlignmentStyleCollection AlignmentStyles { get; }
        public ProfileStyleCollection ProfileStyles { get; }
        public ProfileViewStyleCollection ProfileViewStyles { get; }
        /// <summary>
        /// This is internal here, so code outside the stub can't reach band styles; Civil 3D's
        /// StylesRoot exposes BandStyles and SectionViewBandSetStyles publicly.
        /// </summary>
        internal BandStylesRoot BandStyles { get; }
        public ProfileViewBandSetStyleCollection ProfileViewBandSetStyles { get; }
        internal SectionViewBandSetStyleCollection SectionViewBandSetStyles { get; }
        public SectionStyleCollection SectionStyles { get; }
        public SectionViewStyleCollection SectionViewStyles { get; }
        public SampleLineStyleCollection SampleLineStyles { get; }
        public MarkerStyleCollection MarkerStyles { get; }
        public LabelStylesRoot LabelStyles { get; }
        public LabelSetStylesRoot LabelSetStyles { get; }
    }
}
