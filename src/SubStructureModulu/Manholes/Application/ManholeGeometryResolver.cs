/*
 * Finds and assigns plan outlines for manhole components from block geometry. GetBodyPolyline
 * reads candidates from a block reference's definition and opens the chosen body entity.
 * ResolveCandidate picks one candidate per role. A unique role tag wins, several tags mean no
 * answer, then a unique match on the role's layer is tried, and finally a lone candidate is used
 * for the body. ResolveLocalBoundary returns copies of stored outlines, while ApplyCandidate
 * writes a candidate into the definition and can retag its source entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Manholes.Civil3D;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Application
{
    public static class ManholeGeometryResolver
    {
        public static Polyline GetBodyPolyline(BlockReference br, Transaction tr)
        {
            if (br == null || tr == null) return null;
            // For a dynamic block reference, the dynamic definition is read instead of the
            // reference's own record.
            ObjectId defId = br.DynamicBlockTableRecord.IsNull ? br.BlockTableRecord : br.DynamicBlockTableRecord;
            List<ManholeBlockGeometryCandidate> candidates =
                ManholeBlockGeometryReader.ReadFromDefinition(tr, defId);
            ManholeBlockGeometryCandidate body = ResolveCandidate(candidates, ManholeComponentRole.Body);
            if (body == null || body.EntityId.IsNull) return null;
            // The result is null if the chosen entity is not a Polyline.
            return tr.GetObject(body.EntityId, OpenMode.ForRead) as Polyline;
        }

        public static ManholeBlockGeometryCandidate ResolveCandidate(IList<ManholeBlockGeometryCandidate> candidates, ManholeComponentRole role)
        {
            if (candidates == null || candidates.Count == 0) return null;
            List<ManholeBlockGeometryCandidate> tagged = candidates
                .Where(x => x.TaggedRole == role)
                .ToList();
            if (tagged.Count == 1) return tagged[0];
            // Several candidates tagged with the same role make the choice ambiguous. The result
            // is null, with no layer fallback.
            if (tagged.Count > 1) return null;

            // Any role other than Foundation or Cover is matched on LegacyBodyBoundary.
            string layer = role == ManholeComponentRole.Foundation
                ? ManholeLayerNames.FoundationBoundary
                : role == ManholeComponentRole.Cover
                    ? ManholeLayerNames.CoverBoundary
                    : ManholeLayerNames.LegacyBodyBoundary;
            List<ManholeBlockGeometryCandidate> byLayer = candidates
                .Where(x => string.Equals(x.LayerName ?? string.Empty, layer, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (byLayer.Count == 1) return byLayer[0];
            // The single-candidate fallback applies only to the body, so a foundation or cover is
            // never guessed.
            if (role == ManholeComponentRole.Body && candidates.Count == 1) return candidates[0];
            return null;
        }

        public static List<InfraPoint3> ResolveLocalBoundary(ManholeTypeDefinition def, ManholeComponentRole role)
        {
            if (def == null) return new List<InfraPoint3>();
            def.Normalize();
            // Any role other than Foundation or Cover maps to the body definition.
            ManholeComponentDefinition c = role == ManholeComponentRole.Foundation
                ? def.Foundation
                : role == ManholeComponentRole.Cover
                    ? def.Cover
                    : def.Body;
            if (c == null || !c.Enabled) return new List<InfraPoint3>();
            // SameAsBody copies the body outline. Any source other than the two handled here gives
            // an empty list.
            if (c.GeometrySource == ManholeGeometrySource.SameAsBody) return Copy(def.Body.LocalBoundary);
            if (c.GeometrySource == ManholeGeometrySource.ExplicitPolyline) return Copy(c.LocalBoundary);
            return new List<InfraPoint3>();
        }

        public static void ApplyCandidate(Transaction tr, ManholeTypeDefinition def, ManholeBlockGeometryCandidate candidate, ManholeComponentRole role, bool updateBlockEntityRole)
        {
            if (def == null || candidate == null) return;
            def.Normalize();
            ManholeComponentDefinition c = role == ManholeComponentRole.Foundation
                ? def.Foundation
                : role == ManholeComponentRole.Cover
                    ? def.Cover
                    : def.Body;
            // Enables the component and replaces its outline and source details with the
            // candidate's.
            c.Enabled = true;
            c.GeometrySource = ManholeGeometrySource.ExplicitPolyline;
            c.LocalBoundary = Copy(candidate.LocalPoints);
            c.SourceEntityHandle = candidate.EntityHandle;
            c.SourceLayerName = candidate.LayerName;

            // Retagging needs a transaction and a real entity id. The entity is opened for write
            // and its layer changes only for foundation and cover. SourceLayerName is read back
            // afterward, so it records the layer actually set.
            if (updateBlockEntityRole && tr != null && !candidate.EntityId.IsNull)
            {
                Entity ent = tr.GetObject(candidate.EntityId, OpenMode.ForWrite) as Entity;
                if (ent != null)
                {
                    if (role == ManholeComponentRole.Foundation) ent.Layer = ManholeLayerNames.FoundationBoundary;
                    else if (role == ManholeComponentRole.Cover) ent.Layer = ManholeLayerNames.CoverBoundary;
                    ManholeBlockRoleTagger.WriteRole(tr, ent, role);
                    c.SourceLayerName = ent.Layer;
                }
            }
        }

        private static List<InfraPoint3> Copy(IList<InfraPoint3> pts)
        {
            List<InfraPoint3> result = new List<InfraPoint3>();
            if (pts == null) return result;
            foreach (InfraPoint3 p in pts) result.Add(new InfraPoint3(p.X, p.Y, p.Z));
            return result;
        }
    }
}
