/*
 * Places a machine's components along a route as stations measured back from the cutter station.
 * Components are taken in Order. The first one sits at the cutter station shifted by its own
 * ChainOffset, and each later one sits behind the running sum of earlier lengths and gaps plus its
 * own length and offset. Lengths come from ResolveLength, which prefers a fixed length and
 * otherwise uses the plan block's measured X extent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.TBMProgressModulu
{
    public static class TbmChainCalculator
    {
        public static List<TbmChainItem> Calculate(
            Transaction tr,
            BlockTable bt,
            TbmMachineDefinition definition,
            double cutterStation,
            double directionSign)
        {
            if (definition == null) throw new ArgumentNullException("definition");
            // A zero sign would put every station on the cutter, so it defaults to forward. Any
            // other value, including magnitudes other than 1, scales the distances as given.
            if (directionSign == 0) directionSign = 1.0;

            var orderedComponents = definition.Components
                .OrderBy(x => x.Order)
                .ToList();
            var result = new List<TbmChainItem>();
            double chainDistance = 0.0;
            TbmComponentDefinition previous = null;

            for (int i = 0; i < orderedComponents.Count; i++)
            {
                TbmComponentDefinition component = orderedComponents[i];
                double effectiveLength = ResolveLength(tr, bt, component);

                // The first component's station ignores its own length; that length only seeds
                // chainDistance for the ones behind it.
                if (i == 0)
                {
                    result.Add(new TbmChainItem
                    {
                        Component = component,
                        Station = cutterStation - directionSign * component.ChainOffset,
                        EffectiveLength = effectiveLength
                    });
                    chainDistance = Math.Max(0.0, effectiveLength);
                    previous = component;
                    continue;
                }

                if (previous != null)
                {
                    // A component's GapAfter separates it from the next one. Negative gaps and
                    // negative lengths count as 0.
                    chainDistance += Math.Max(0.0, previous.GapAfter);
                }
                chainDistance += Math.Max(0.0, effectiveLength);

                // Example with cutter 1000, sign 1, first length 10 and GapAfter 2, then second
                // length 8 and offset 0: the second station is 1000 - (10 + 2 + 8) = 980.
                result.Add(new TbmChainItem
                {
                    Component = component,
                    Station = cutterStation - directionSign * (
                        chainDistance + component.ChainOffset),
                    EffectiveLength = effectiveLength
                });
                previous = component;
            }

            return result;
        }

        public static Dictionary<Guid, double> ResolveEffectiveLengths(
            Transaction tr, BlockTable bt, TbmMachineDefinition definition)
        {
            // ToDictionary throws ArgumentException if two components share an Id.
            return definition.Components.ToDictionary(
                x => x.Id,
                x => ResolveLength(tr, bt, x));
        }

        private static double ResolveLength(
            Transaction tr, BlockTable bt, TbmComponentDefinition component)
        {
            // An explicit positive Length wins only when AutoLength is off.
            if (!component.AutoLength && component.Length > 0)
                return component.Length;

            double blockLength = TbmBlockCatalogService.GetBlockLength(
                tr, bt, component.PlanBlockName);
            // Otherwise the plan block's X extent is used. If the block is missing or has no
            // extent, the configured Length is the fallback, with a negative value treated as 0.
            if (blockLength > 0) return blockLength;
            return Math.Max(0.0, component.Length);
        }
    }
}
