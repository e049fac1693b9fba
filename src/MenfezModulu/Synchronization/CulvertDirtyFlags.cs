/*
 * Declares a bit-flag enum whose named flags are distinct powers of two, so Barrel | Excavation is
 * 2 | 1024 = 1026.
 */
using System;

namespace _valmeTia.MenfezModulu.Synchronization
{
    [Flags]
    public enum CulvertDirtyFlags
    {
        None = 0,
        Placement = 1,
        Barrel = 2,
        LeanConcrete = 4,
        MainFoundation = 8,
        InletLeftWing = 16,
        InletRightWing = 32,
        InletApron = 64,
        OutletLeftWing = 128,
        OutletRightWing = 256,
        OutletApron = 512,
        Excavation = 1024,
        Quantities = 2048,
        Report = 4096,
        /// <summary>
        /// int.MaxValue sets bits 0–30, which covers every named flag.
        /// </summary>
        All = int.MaxValue
    }
}
