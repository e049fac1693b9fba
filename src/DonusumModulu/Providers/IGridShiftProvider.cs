/*
 * Defines a provider contract whose CanTransform and Transform take the same source and target
 * pair. CanTransform also gets a sample point, so support may vary by location.
 */
using _valmeTia.DonusumModulu.Core;
using _valmeTia.DonusumModulu.CoordinateSystems;

namespace _valmeTia.DonusumModulu.Providers
{
    public interface IGridShiftProvider
    {
        string Name { get; }
        bool CanTransform(CoordinateSystemDefinition source, CoordinateSystemDefinition target, CoordinatePoint sample);
        CoordinatePoint Transform(CoordinatePoint point, CoordinateSystemDefinition source, CoordinateSystemDefinition target);
    }
}
