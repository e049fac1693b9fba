// Stand-in for ribbon items (WPF image types, as in the real ribbon).
using System.Collections.ObjectModel;

namespace Autodesk.Windows
{
    public class RibbonItemCollection : Collection<RibbonItem> { }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public double Width { get; set; }
        public double Height { get; set; }
        public RibbonItemSize Size { get; set; }
        public RibbonItemResizeStyles ResizeStyle { get; set; }
        public object ToolTip { get; set; }
        // WPF-typed members keep untyped storage, so the type loads where WPF does not (Mono).
        private object _image, _largeImage;
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)_image; set => _image = value; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)_largeImage; set => _largeImage = value; }
    }

    public class RibbonButton : RibbonItem
    {
        public object CommandParameter { get; set; }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
        private object _orientation;
        /// <summary>
        /// Reading Orientation before it is set throws here, because a null object cannot be
        /// unboxed to the enum; the ribbon library's button returns a default orientation instead.
        /// </summary>
        public System.Windows.Controls.Orientation Orientation { get => (System.Windows.Controls.Orientation)_orientation; set => _orientation = value; }
    }

    public class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonRowBreak : RibbonItem { }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    [System.Flags]
    public enum RibbonItemResizeStyles { NoResize = 0, ResizeWidth = 1, HideText = 2, Collapse = 4, ChangeSize = 8 }
}
