namespace _valmeTia
{
    /// <summary>
    /// Central entry point for the TriEditTool display commands.
    /// </summary>
    internal static class TriEditController
    {
        /// <summary>
        /// Forwards the chosen point display mode unchanged to the point display tool.
        /// </summary>
        public static void RunPointDisplay(PointDisplayMode mode)
        {
            TriEditTool_PointDisplay.Execute(mode);
        }

        /// <summary>
        /// Forwards the chosen edge display mode unchanged to the edge display tool.
        /// </summary>
        public static void RunEdgeDisplay(EdgeDisplayMode mode)
        {
            TriEditTool_EdgeDisplay.Execute(mode);
        }
    }
}
