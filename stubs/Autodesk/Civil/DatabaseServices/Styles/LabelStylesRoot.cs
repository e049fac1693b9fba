// Stand-in for Civil 3D's label style roots (CivilDocument.Styles.LabelStyles and its branches).
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    /// <summary>
    /// This stub has just three branches; Civil 3D's LabelStylesRoot also carries branches for
    /// other object kinds, such as alignment and surface labels.
    /// </summary>
    public class LabelStylesRoot
    {
        internal LabelStylesRoot(Database db)
        {
            PointLabelStyles = new PointLabelStylesRoot(db);
            ProjectionLabelStyles = new ProjectionLabelStylesRoot(db);
            ProfileViewLabelStyles = new ProfileViewLabelStylesRoot(db);
        }
        public PointLabelStylesRoot PointLabelStyles { get; }
        public ProjectionLabelStylesRoot ProjectionLabelStyles { get; }
        public ProfileViewLabelStylesRoot ProfileViewLabelStyles { get; }
    }

    public class ProfileViewLabelStylesRoot
    {
        internal ProfileViewLabelStylesRoot(Database db) { StationElevationLabelStyles = new LabelStyleCollection(db, "STATIONELEVATION"); }
        public LabelStyleCollection StationElevationLabelStyles { get; }
    }

    public class PointLabelStylesRoot
    {
        internal PointLabelStylesRoot(Database db) { LabelStyles = new LabelStyleCollection(db, "POINT"); }
        public LabelStyleCollection LabelStyles { get; }
    }

    public class ProjectionLabelStylesRoot
    {
        internal ProjectionLabelStylesRoot(Database db) { SectionViewProjectionLabelStyles = new LabelStyleCollection(db, "SECTIONVIEWPROJECTION"); }
        public LabelStyleCollection SectionViewProjectionLabelStyles { get; }
    }

    public class LabelSetStylesRoot
    {
        internal LabelSetStylesRoot(Database db)
        {
            AlignmentLabelSetStyles = new AlignmentLabelSetStyleCollection(db);
            ProfileLabelSetStyles = new ProfileLabelSetStyleCollection(db);
        }
        public AlignmentLabelSetStyleCollection AlignmentLabelSetStyles { get; }
        public ProfileLabelSetStyleCollection ProfileLabelSetStyles { get; }
    }
}
