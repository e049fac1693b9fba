using System.Drawing;

namespace _valmeTia
{
    /// <summary>One ribbon button as GetMainMenuButtons describes it; the panel builders turn it into a RibbonButton.</summary>
    public class RibbonButtonInfo
    {
        public string PanelTitle { get; set; }
        public string ButtonName { get; set; }
        public string ButtonText { get; set; }
        public Image ButtonImage { get; set; }
        public string Command { get; set; }
        public bool IsHugeButton { get; set; }
    }
}
