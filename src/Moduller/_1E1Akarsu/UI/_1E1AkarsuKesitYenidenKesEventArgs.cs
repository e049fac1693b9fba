/*
 * Event data holding a Guid, a double and a bool, all publicly settable.
 */
using System;

namespace _valmeTia.Moduller._1E1Akarsu.UI;

public sealed class _1E1AkarsuKesitYenidenKesEventArgs : EventArgs
{
    public Guid KesitId { get; set; }

    public double Km { get; set; }

    public bool ManuelleriKoru { get; set; }
}
