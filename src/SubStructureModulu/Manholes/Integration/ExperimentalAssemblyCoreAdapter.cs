/*
 * Builds ManholeAssemblyResolveRequest objects for the core assembly solver. The inputs come
 * either from an experimental assembly type plus computed elevations, or from raw preview values.
 * The short CreateResolveRequest overload takes the lower and cover heights from the type and
 * forwards to the full overload. The preview builder fills the same fields directly and marks the
 * top as a user override. Every path sets both tolerances to 0.005 and copies the connected
 * inverts into Connections in input order.
 */
using System.Collections.Generic;
using _valmeTia.SubStructureModulu.Experimental;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Integration
{
    /// <summary>
    /// Deneysel dış topolojiyi çekirdek çözücünün dar taleplerine çevirir.
    /// </summary>
    internal static class ExperimentalAssemblyCoreAdapter
    {
        internal static ManholeAssemblyResolveRequest CreateResolveRequest(
            ExperimentalManholeAssemblyType type,
            double lowestInvertZ,
            double topAnchorZ,
            double originalTopAnchorZ,
            bool topExtendedToSurface,
            IList<KeyValuePair<string, double>> connectedInverts)
        {
            // With a null type, both heights default to 0.0, matching the zero defaults the full
            // overload gives the other type-derived fields.
            return CreateResolveRequest(type, lowestInvertZ, topAnchorZ, originalTopAnchorZ, topExtendedToSurface, connectedInverts, type == null ? 0.0 : type.LowerHeight, type == null ? 0.0 : type.CoverHeight);
        }

        /// <summary>
        /// Lets callers pass heights that differ from the type's stored LowerHeight and
        /// CoverHeight. A null type yields an empty block name, a zero invert offset and a disabled
        /// cover.
        /// </summary>
        internal static ManholeAssemblyResolveRequest CreateResolveRequest(
            ExperimentalManholeAssemblyType type,
            double lowestInvertZ,
            double topAnchorZ,
            double originalTopAnchorZ,
            bool topExtendedToSurface,
            IList<KeyValuePair<string, double>> connectedInverts,
            double effectiveLowerHeight,
            double effectiveCoverHeight)
        {
            var request = new ManholeAssemblyResolveRequest();
            request.BlockName = type == null ? string.Empty : type.BlockName;
            request.LowestInvertZ = lowestInvertZ;
            request.InvertToLowerBottomOffset = type == null ? 0.0 : type.InvertToBottomOffset;
            request.LowerSectionHeight = effectiveLowerHeight;
            request.TopAnchorZ = topAnchorZ;
            request.OriginalTopAnchorZ = originalTopAnchorZ;
            // The flag only chooses the source tag. TopAnchorZ is stored as given, with
            // OriginalTopAnchorZ kept beside it.
            request.TopElevationSource = topExtendedToSurface
                ? ManholeTopElevationSource.SurfaceExtendedElevation
                : ManholeTopElevationSource.StoredCoverElevation;
            request.CoverEnabled = type != null && type.CoverEnabled;
            // CoverHeight is forced to 0.0 whenever the cover is off. For example,
            // effectiveCoverHeight 0.3 with CoverEnabled false still stores 0.0.
            request.CoverHeight = request.CoverEnabled ? effectiveCoverHeight : 0.0;
            request.ConnectionTolerance = 0.005;
            request.DropElevationTolerance = 0.005;

            // A null list gives a request with no connections rather than an error. Each pair
            // becomes one connection, named by its key and carrying its invert value.
            if (connectedInverts != null)
            {
                for (int i = 0; i < connectedInverts.Count; i++)
                {
                    KeyValuePair<string, double> item = connectedInverts[i];
                    request.Connections.Add(new ManholeAssemblyConnectionInput(item.Key, item.Value));
                }
            }

            return request;
        }

        internal static ManholeAssemblyResolveRequest CreatePreviewResolveRequest(
            string blockName,
            double lowestInvertZ,
            double invertToBottomOffset,
            double lowerHeight,
            bool coverEnabled,
            double coverHeight,
            double topAnchorZ,
            IList<double> connectedInverts)
        {
            var request = new ManholeAssemblyResolveRequest();
            request.BlockName = blockName;
            request.LowestInvertZ = lowestInvertZ;
            request.InvertToLowerBottomOffset = invertToBottomOffset;
            request.LowerSectionHeight = lowerHeight;
            request.TopAnchorZ = topAnchorZ;
            // Preview input has no separate original anchor, so both anchors share topAnchorZ.
            request.OriginalTopAnchorZ = topAnchorZ;
            request.TopElevationSource = ManholeTopElevationSource.UserOverride;
            request.CoverEnabled = coverEnabled;
            // Unlike the type-based overload, coverHeight is stored as given even when
            // coverEnabled is false.
            request.CoverHeight = coverHeight;
            request.ConnectionTolerance = 0.005;
            request.DropElevationTolerance = 0.005;
            // Preview inverts carry no names, so each label is built from its 1-based position;
            // the third invert becomes "Bağlantı 3".
            if (connectedInverts != null)
                for (int i = 0; i < connectedInverts.Count; i++)
                    request.Connections.Add(new ManholeAssemblyConnectionInput("Bağlantı " + (i + 1).ToString(), connectedInverts[i]));
            return request;
        }
    }
}
