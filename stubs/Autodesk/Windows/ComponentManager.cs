// Stand-in for the Autodesk.Windows ribbon's ComponentManager. The host has no ribbon (Ribbon is null): the WPF
// ribbon is not rebuilt, and its buttons' commands run from the command line.
using System;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
        internal static void RaiseItemInitialized(RibbonItem item) => ItemInitialized?.Invoke(null, new RibbonItemEventArgs(item));
    }

    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item) { Item = item; }
        public RibbonItem Item { get; }
    }
}
