/*
 * Adds a "zennorel.NET" ribbon tab to AutoCAD when the extension loads, and starts a one-time
 * start-up routine once the first drawing exists and AutoCAD is idle. Initialize subscribes to
 * ribbon and document events. Ribbon creation either runs at once or waits for
 * ComponentManager.ItemInitialized, and a lookup by tab id keeps it from running twice. Buttons
 * are built from a fixed descriptor list and grouped into single-button or paired panels, with
 * icons trimmed and scaled by GDI+. Most buttons start disabled. ApplyMenuRightsFromTemp later
 * parses a comma-separated rights string, stores it in LicenseSession, and enables each button
 * whose mapped flag is "1".
 */
using _valmeTia;
using _valmeTia.LicenseV2;
using _valmeTia.Telemetry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using System;
using LicenseSession = _valmeTia.Class6;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows;

namespace _valmeTia
{
    /// <summary>
    /// AutoCAD calls Initialize when the assembly loads and Terminate when it unloads. All state is
    /// held in static fields, so every instance shares it.
    /// </summary>
    public class Initialization : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        /// <summary>
        /// Set to true once the tab is found or built, and reset to false while the ribbon is
        /// missing or the tab is being built. Nothing shown here reads it.
        /// </summary>
        private static bool _ribbonCreated;
        /// <summary>
        /// One-shot guard for TriggerRunProcessOnce. It is static because that method is public
        /// static and can be called from outside the idle handler.
        /// </summary>
        private static bool _runProcessTriggered;

        /// <summary>
        /// Integer cast to RibbonItemSize, used as the Size of the tall single-button panels in
        /// CreateSingleButtonPanel.
        /// </summary>
        private const RibbonItemSize HugeItemSize = (RibbonItemSize)100;

        #region Logla
        /// <summary>
        /// Writes a "[LANG]"-prefixed line to the active document's command line. It does nothing
        /// when no document is open, because both null-conditional steps fall through.
        /// </summary>
        private static void Log(string msg)
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                          .DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage("\n[LANG] " + msg);
        }
        #endregion

        #region Pozisyonlari Ayarla
        /// <summary>
        /// Holds a single static flag, RunProcessExecuted, which starts false.
        /// </summary>
        public static class LanguageState
        {
            public static bool RunProcessExecuted = false;
        }
        #endregion

        #region Baslangic
        /// <summary>
        /// Wires three independent start-up paths: analytics, ribbon creation and the
        /// first-document start-up routine. Each sits in its own try, so a failure in one does not
        /// stop the others.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // Any exception from analytics start-up is swallowed, so the ribbon and start-up
                // hooks are still registered.
                UsageAnalyticsRuntime.Initialize();
            }
            catch
            {
            }

            // Ribbon hazırsa hemen oluştur, değilse ItemInitialized ile bekle
            try
            {
                // Removing the handler before adding it keeps a single subscription if Initialize
                // runs more than once.
                Autodesk.Windows.ComponentManager.ItemInitialized -= ComponentManager_ItemInitialized;
                Autodesk.Windows.ComponentManager.ItemInitialized += ComponentManager_ItemInitialized;
            }
             catch { }
             
            // If the ribbon already exists, the tab is built now. Otherwise the ItemInitialized
            // subscription above builds it later.
            if (Autodesk.Windows.ComponentManager.Ribbon != null)
            {
                CreateRibbonOnce();
            }
             
             // Başlangıç işlemi ilk çizim oluşturulup AutoCAD boşta kaldıktan sonra
             // 1 DEFA çalışır.
            try
            {
                // Same remove-then-add pattern. The handler removes itself on first use, so only
                // the first created document triggers start-up.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= OnFirstDocumentCreated;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += OnFirstDocumentCreated;
            }
            catch { }
        }

        /// <summary>
        /// Idempotent. It can be called from Initialize and from every ItemInitialized event, and
        /// the FindTab check stops a second "zennorel.NET" tab from being added.
        /// </summary>
        private void CreateRibbonOnce()
        {
            // Without a ribbon there is nowhere to add the tab, so the method leaves and a later
            // ItemInitialized call retries.
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) { _ribbonCreated = false; return; }
            var existing = ribbon.FindTab("zennorel.NET");
            if (existing != null) { _ribbonCreated = true; return; }
            // The flag stays false while the tab is being filled. It becomes true only after
            // AddContent returns without throwing.
            _ribbonCreated = false;
            var tab = new RibbonTab { Title = "zennorel.NET", Id = "zennorel.NET" };
            ribbon.Tabs.Add(tab);
            // Buttons must exist in the tab before rights are applied, because
            // ApplyMenuRightsFromTemp finds them by walking tab.Panels.
            AddContent(tab);
            _ribbonCreated = true;
            // Sekme ilk oluşturulduğunda da lisansta kiralı modüller varsa aktif kalsın.
            try
            {
                // Buttons are created disabled. Re-applying the currently effective rights right
                // after building the tab enables the licensed ones without waiting for another
                // licence event. Errors are swallowed so that a licence problem never blocks the
                // ribbon.
                string rights = _valmeTia.LicenseV2.LicenseV2Runtime.GetCurrentEffectiveRights();
                if (!string.IsNullOrWhiteSpace(rights))
                {
                    ApplyMenuRightsFromTemp(rights);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fires for the first created document only. It hands work to the Idle event so the heavy
        /// start-up does not run inside the document-creation callback.
        /// </summary>
        private void OnFirstDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            // Unsubscribing first makes this a one-shot handler, even if several documents are
            // created quickly.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= OnFirstDocumentCreated;

            // AutoCAD API event callback'ini hemen terk et, asıl başlatmayı
            // çizim döngüsü boşaldıktan sonra çalıştır.
            Document doc = e.Document;

            // Idle event'iyle senkronize oluyoruz.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnFirstIdleAfterDoc;
        }

        /// <summary>
        /// Runs on the first idle tick after the first document is created. It detaches itself
        /// before doing any work, so later idle ticks cost nothing.
        /// </summary>
        private void OnFirstIdleAfterDoc(object sender, EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnFirstIdleAfterDoc;
            TriggerRunProcessOnce();
        }

        /// <summary>
        /// Runs the Class7 start-up routine at most once per process, whichever caller reaches it
        /// first.
        /// </summary>
        public static void TriggerRunProcessOnce()
        {
            if (_runProcessTriggered) return;
            // The flag is set before the work starts, so an exception inside still blocks any
            // retry.
            _runProcessTriggered = true;
            try
            {
                // Exceptions from this routine are caught and discarded, so its failure never
                // reaches the AutoCAD idle loop.
                Class7 dosya = new Class7();
                dosya.AnaForm_Load();
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            }
            catch (System.Exception) { }
        }
        #endregion

        #region Bitir ve Event Handler
        /// <summary>
        /// Undoes the Initialize subscriptions and shuts down analytics and licence presence. Each
        /// step is in its own try, so one failing step does not skip the rest.
        /// </summary>
        public void Terminate()
        {
            try
            {
                UsageAnalyticsRuntime.Shutdown();
            }
            catch
            {
            }

            try
            {
                // Stops further ribbon rebuild attempts after unload.
                Autodesk.Windows.ComponentManager.ItemInitialized -= ComponentManager_ItemInitialized;
            }
            catch { }
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= OnFirstDocumentCreated;
            }
            catch { }
            try
            {
                // Licence presence shutdown runs last, after the event handlers are detached.
                _valmeTia.LicenseV2.LicenseV2Runtime.ShutdownPresence();
            }
            catch { }
        }

        /// <summary>
        /// ComponentManager raises this for many ribbon items, not just once. CreateRibbonOnce
        /// returns early when the tab already exists, so repeated calls are cheap.
        /// </summary>
        private void ComponentManager_ItemInitialized(object sender, Autodesk.Windows.RibbonItemEventArgs e)
        {
            if (Autodesk.Windows.ComponentManager.Ribbon == null) return;
            CreateRibbonOnce();
        }

        /// <summary>
        /// Delegates to CreateRibbonOnce. An existing tab is found and left as it is, so its
        /// buttons are not rebuilt.
        /// </summary>
        private void CreateOrRefreshRibbon()
        {
            CreateRibbonOnce();
        }
        #endregion

        #region Tab ve Panel Oluştur
        /// <summary>
        /// Turns the descriptor list into panels in list order. Route and Profile share one panel,
        /// and so do Superelevation and Section. The first member of each pair appears earlier in
        /// the list, so the pair panel is added at its position and the second member is skipped
        /// when reached.
        /// </summary>
        private void AddContent(Autodesk.Windows.RibbonTab tab)
        {
            var all = GetMainMenuButtons();
            var profileInfo = all.Find(b => b.ButtonName == "btnProfileEditor");
            var sectionInfo = all.Find(b => b.ButtonName == "btnSectionEditor");

            foreach (var info in all)
            {
                // Example: at "btnRouteEditor" a two-button panel with Route and Profile is added.
                // Later, "btnProfileEditor" hits the continue branch, so Profile does not appear
                // twice.
                if (info.ButtonName == "btnRouteEditor" && profileInfo != null)
                {
                    tab.Panels.Add(CreateLargeEditorPairPanel(info, profileInfo));
                }
                else if (info.ButtonName == "btnProfileEditor" && profileInfo != null)
                {
                    continue;
                }
                else if (info.ButtonName == "btnSuperelevation" && sectionInfo != null)
                {
                    tab.Panels.Add(CreateLargeEditorPairPanel(info, sectionInfo));
                }
                else if (info.ButtonName == "btnSectionEditor" && sectionInfo != null)
                {
                    continue;
                }
                else
                {
                    // Every other descriptor, including all Premium and Training entries, gets its
                    // own one-button panel.
                    tab.Panels.Add(CreateSingleButtonPanel(info));
                }
            }
        }

        // Gömülü PNG'yi önce ".Resources." ile biten adla, sonra yalnız dosya adıyla arar;
        // bulunamazsa verilen byte dizisinden yükler.
        private static System.Drawing.Image LoadEmbeddedRibbonPng(string fileName, byte[] fallbackBytes)
        {
            try
            {
                // In each pass the first manifest name that matches wins, and the comparison
                // ignores case.
                var asm = typeof(_valmeTia.Initialization).Assembly;
                string resName = null;
                foreach (var n in asm.GetManifestResourceNames())
                {
                    if (n.EndsWith(".Resources." + fileName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        resName = n;
                        break;
                    }
                }
                if (resName == null)
                {
                    foreach (var n in asm.GetManifestResourceNames())
                    {
                        if (n.EndsWith("." + fileName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            resName = n;
                            break;
                        }
                    }
                }
                if (resName != null)
                {
                    using (var s = asm.GetManifestResourceStream(resName))
                    {
                        if (s != null)
                        {
                            using (var src = System.Drawing.Image.FromStream(s))
                            {
                                // A new Bitmap copy is returned because a GDI+ image from
                                // FromStream needs its stream kept open, and the stream is
                                // disposed when the using block ends.
                                return new System.Drawing.Bitmap(src);
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            // Reached when no resource matched, when its stream was null, or when loading threw.
            // The bytes from the compiled resources are then used.
            return ImageHelper.Load(fallbackBytes);
        }

        /// <summary>
        /// Puts two large vertical buttons side by side in one row under a blank panel title.
        /// </summary>
        private static RibbonPanel CreateLargeEditorPairPanel(RibbonButtonInfo first, RibbonButtonInfo second)
        {
            var source = new RibbonPanelSource { Title = " " };
            var panel = new RibbonPanel { Source = source };
            var row = new RibbonRowPanel();
            row.Items.Add(CreateLargeEditorButton(first));
            row.Items.Add(CreateLargeEditorButton(second));
            source.Items.Add(row);
            return panel;
        }

        /// <summary>
        /// Like the pair panel, but the RibbonRowBreak stacks the two compact buttons one above the
        /// other.
        /// </summary>
        private static RibbonPanel CreateStackedEditorPanel(RibbonButtonInfo first, RibbonButtonInfo second)
        {
            var source = new RibbonPanelSource { Title = " " };
            var panel = new RibbonPanel { Source = source };
            var row = new RibbonRowPanel();

            row.Items.Add(CreateCompactEditorButton(first));
            row.Items.Add(new RibbonRowBreak());
            row.Items.Add(CreateCompactEditorButton(second));

            source.Items.Add(row);
            return panel;
        }

        /// <summary>
        /// Builds a fixed-width, 78-pixel, vertical large button. It starts disabled, and
        /// ApplyMenuRightsFromTemp enables it when the mapped rights flag is "1".
        /// </summary>
        private static RibbonButton CreateLargeEditorButton(RibbonButtonInfo info)
        {
            // The small icon is stretched to a 24×24 square. The large icon keeps its aspect ratio
            // inside 48×43.
            var smallIcon = MakeSquareRibbonIcon(info.ButtonImage, 24);
            var largeIcon = MakeFittedRibbonIcon(info.ButtonImage, 48, 43);
            var button = new RibbonButton
            {
                Name = info.ButtonName,
                Text = info.ButtonText,
                ShowText = true,
                ShowImage = true,
                Image = smallIcon.ToBitmapImage(),
                LargeImage = largeIcon.ToBitmapImage(),
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Width = 78,
                CommandParameter = info.Command,
                CommandHandler = new MyRibbonButtonCommandHandler(),
                IsEnabled = false
            };
            // The GDI+ bitmaps are disposed only after both conversions have been assigned to the
            // button.
            smallIcon.Dispose();
            largeIcon.Dispose();
            return button;
        }

        /// <summary>
        /// Crops the source to its visible pixels and stretches that crop onto a side×side
        /// transparent canvas without keeping the aspect ratio. For example, a 30×15 visible area
        /// becomes 24×24 and is stretched vertically.
        /// </summary>
        private static Bitmap MakeSquareRibbonIcon(System.Drawing.Image source, int side)
        {
            // A null source yields an empty canvas, so callers always get a bitmap to convert.
            if (source == null) return new Bitmap(side, side);

            var canvas = new Bitmap(side, side, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(canvas))
            {
                g.Clear(System.Drawing.Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                var src = new System.Drawing.Rectangle(0, 0, source.Width, source.Height);
                var bmp = source as System.Drawing.Bitmap;
                if (bmp != null)
                {
                    // The loop finds the bounding box of pixels with alpha 24 or more, which drops
                    // faint edge shadows. GetPixel only works on a Bitmap, so other Image types
                    // skip the crop.
                    int minX = bmp.Width, minY = bmp.Height, maxX = -1, maxY = -1;
                    for (int y = 0; y < bmp.Height; y++)
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        if (bmp.GetPixel(x, y).A < 24) continue;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                    // If no pixel passes, maxX stays -1 and the whole image is used unchanged.
                    if (maxX >= minX && maxY >= minY) src = new System.Drawing.Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
                }

                int pad = 0;
                // With pad 0 the crop fills the whole canvas edge to edge.
                var dst = new System.Drawing.Rectangle(pad, pad, side - pad * 2, side - pad * 2);
                g.DrawImage(source, dst, src, System.Drawing.GraphicsUnit.Pixel);
            }
            return canvas;
        }

        /// <summary>
        /// Crops the source to pixels with alpha 20 or more, then scales it uniformly to fit the
        /// canvas with a 2-pixel margin and centres it.
        /// </summary>
        private static Bitmap MakeFittedRibbonIcon(System.Drawing.Image source, int canvasWidth, int canvasHeight)
        {
            var canvas = new Bitmap(canvasWidth, canvasHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // A null source yields the transparent canvas with nothing drawn on it.
            if (source == null) return canvas;

            var src = new System.Drawing.Rectangle(0, 0, source.Width, source.Height);
            var bmp = source as System.Drawing.Bitmap;
            if (bmp != null)
            {
                int minX = bmp.Width, minY = bmp.Height, maxX = -1, maxY = -1;
                for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    if (bmp.GetPixel(x, y).A < 20) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
                if (maxX >= minX && maxY >= minY)
                    src = new System.Drawing.Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
            }

            int pad = 2;
            // Example: a 40×20 crop on a 48×43 canvas gives scaleX = 44/40 = 1.1 and scaleY =
            // 39/20 = 1.95. The smaller value, 1.1, is used, so the drawn size is 44×22 at x =
            // (48−44)/2 = 2 and y = (43−22)/2 = 10.
            double scaleX = (double)(canvasWidth - pad * 2) / src.Width;
            double scaleY = (double)(canvasHeight - pad * 2) / src.Height;
            double scale = Math.Min(scaleX, scaleY);
            // Math.Max(1, …) keeps the draw size at least 1 pixel when a tiny crop would otherwise
            // round to zero.
            int drawWidth = Math.Max(1, (int)Math.Round(src.Width * scale));
            int drawHeight = Math.Max(1, (int)Math.Round(src.Height * scale));
            int drawX = (canvasWidth - drawWidth) / 2;
            int drawY = (canvasHeight - drawHeight) / 2;

            using (var g = System.Drawing.Graphics.FromImage(canvas))
            {
                g.Clear(System.Drawing.Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(
                    source,
                    new System.Drawing.Rectangle(drawX, drawY, drawWidth, drawHeight),
                    src,
                    System.Drawing.GraphicsUnit.Pixel);
            }

            return canvas;
        }

        private static RibbonButton CreateCompactEditorButton(RibbonButtonInfo info)
        {
            var smallIcon = MakeSquareRibbonIcon(info.ButtonImage, 32);
            var largeIcon = MakeSquareRibbonIcon(info.ButtonImage, 40);
            // A standard-size horizontal button, 132 pixels wide. Newlines in the text become
            // spaces so the label fits on one line. It starts disabled like the large editor
            // buttons.
            var button = new RibbonButton
            {
                Name = info.ButtonName,
                Text = info.ButtonText.Replace("\n", " "),
                ShowText = true,
                ShowImage = true,
                Image = smallIcon.ToBitmapImage(),
                LargeImage = largeIcon.ToBitmapImage(),
                Size = RibbonItemSize.Standard,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Width = 132,
                CommandParameter = info.Command,
                CommandHandler = new MyRibbonButtonCommandHandler(),
                IsEnabled = false
            };
            smallIcon.Dispose();
            largeIcon.Dispose();
            return button;
        }

        /// <summary>
        /// Lists the buttons placed directly in a panel's source, plus those inside a
        /// RibbonRowPanel one level down. This covers the single-button panels and the paired rows
        /// built above.
        /// </summary>
        private static IEnumerable<RibbonButton> GetPanelButtons(RibbonPanel panel)
        {
            if (panel == null || panel.Source == null) yield break;

            foreach (RibbonItem item in panel.Source.Items)
            {
                var direct = item as RibbonButton;
                if (direct != null)
                {
                    yield return direct;
                    continue;
                }

                // Only one level of row nesting is searched. A button inside a row inside a row
                // would not be found.
                var nestedRow = item as RibbonRowPanel;
                if (nestedRow != null)
                {
                    foreach (RibbonItem child in nestedRow.Items)
                    {
                        var childButton = child as RibbonButton;
                        if (childButton != null) yield return childButton;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a Bitmap even when no embedded image is found. The first manifest name ending in
        /// ".RibbonDownloads.png" wins.
        /// </summary>
        private static Bitmap CreateDownloadsRibbonIcon()
        {
            // Gömülü RibbonDownloads.png varsa o kullanılır, aksi halde fallback olarak
            // basit bir indirme ikonu çizilir.
            try
            {
                var asm = typeof(_valmeTia.Initialization).Assembly;
                foreach (var name in asm.GetManifestResourceNames())
                {
                    if (!name.EndsWith(".RibbonDownloads.png", StringComparison.OrdinalIgnoreCase))
                        continue;
                    using (var stream = asm.GetManifestResourceStream(name))
                    {
                        if (stream == null) continue;
                        using (var img = System.Drawing.Image.FromStream(stream))
                            return new Bitmap(img);
                    }
                }
            }
            catch (System.Exception)
            {
                // manifest hatası geçtiğinde fallback çalışır
            }

            // Fallback icon on an 88×88 transparent canvas: a thick round-capped blue arrow
            // pointing down, above a thinner cyan tray shape.
            var icon = new Bitmap(88, 88, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(icon))
            {
                g.Clear(System.Drawing.Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var blue = new System.Drawing.Pen(System.Drawing.Color.FromArgb(27, 128, 242), 10f))
                {
                    blue.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    blue.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    blue.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    g.DrawLine(blue, 44, 13, 44, 54);
                    g.DrawLines(blue, new[] { new System.Drawing.Point(25, 38), new System.Drawing.Point(44, 57), new System.Drawing.Point(63, 38) });
                }
                using (var cyan = new System.Drawing.Pen(System.Drawing.Color.FromArgb(51, 175, 250), 8f))
                {
                    cyan.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    cyan.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    cyan.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    g.DrawLines(cyan, new[] { new System.Drawing.Point(15, 65), new System.Drawing.Point(15, 75), new System.Drawing.Point(73, 75), new System.Drawing.Point(73, 65) });
                }
            }
            return icon;
        }
        #endregion

        #region Ribbon Butonları
        /// <summary>
        /// Each call builds a new list and loads every image again. The list order is the
        /// left-to-right panel order. ButtonName must match the names used by AddContent,
        /// CreateSingleButtonPanel and the rights mapping, since all of them look buttons up by
        /// name.
        /// </summary>
        private static List<RibbonButtonInfo> GetMainMenuButtons()
        {
            return new List<RibbonButtonInfo>
            {
                new RibbonButtonInfo
                {
                    PanelTitle = " " ,
                    ButtonName = "btnMainMenu",
                    ButtonText = "Ana\nMenü",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.Main_Menu_50),
                    Command = "DERSNET ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = " ",
                    ButtonName = "btnPointEditor",
                    ButtonText = "Nokta\nEditörü",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.Main_PointEditor_32),
                    Command = "1E1_NOKTA_EDITORU ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = " ",
                    ButtonName = "btnSurfaceVolume",
                    ButtonText = "Yüzey Analizi\n& Kübaj",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.Main_SurfaceVolume_32),
                    Command = "1E1_YUZEY_ANALIZI ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = "",
                    ButtonName = "btnRouteEditor",
                    ButtonText = "Güzergah\nEditörü",
                    ButtonImage = LoadEmbeddedRibbonPng("RibbonRouteCompact.png", _valmeTia.Properties.Resources.Main_RouteEditor_32),
                    Command = "1E1_GUZERGAH_EDITORU ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = " ",
                    ButtonName = "btnSuperelevation",
                    ButtonText = "Dever\nEditörü",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.Main_Superelevation_32),
                    Command = "1E1_DEVER_EDITORU ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = " ",
                    ButtonName = "btnProfileEditor",
                    ButtonText = "Profil\nEditörü",
                    ButtonImage = LoadEmbeddedRibbonPng("RibbonProfileCompact.png", _valmeTia.Properties.Resources.Main_ProfileEditor_32),
                    Command = "1E1_PROFIL_EDITORU ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = " ",
                    ButtonName = "btnSectionEditor",
                    ButtonText = "Kesit\nEditörü",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.Main_SectionEditor_32),
                    Command = "1E1_KESIT_EDITORU ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = " ",
                    ButtonName = "btnCalculationTools",
                    ButtonText = "Hesap\nAraçları",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.Main_CalculationTools_32),
                    Command = "1E1_HESAP_ARACLARI ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = " ",
                    ButtonName = "btnCoordinateSystem",
                    ButtonText = "Koordinat\nSistemi",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.WorldIcon_32),
                    Command = "1E1CS ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = "Premium",
                    ButtonName = "btnTunnelCheck",
                    ButtonText = "Tünel\nKontrolü",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.Main_TunnelCheck_50),
                    Command = "1E1_TUNEL_KONTROLU ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = "Premium",
                    ButtonName = "btnCorridorTools",
                    ButtonText = "Koridor\nAraçları",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.Main_CorridorTools_130),
                    Command = "1E1_KORIDOR_ARACLARI ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = "Premium",
                    ButtonName = "btnInfrastructure",
                    ButtonText = "Altyapı\nAraçları",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.Ikon_SubStructures90),
                    Command = "1E1_ALTYAPI_ARACLARI ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = "Premium",
                    ButtonName = "btnRasat",
                    ButtonText = "Rasat\nYönetimi",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.RasatIkon_95),
                    Command = "1E1_RASAT ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = "Premium",
                    ButtonName = "btnTriEdit",
                    ButtonText = "Yüzey\nDüzenle",
                    ButtonImage = ImageHelper.Load(_valmeTia.Properties.Resources.EditTinSurface_100),
                    Command = "1E1_TRIEDIT ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = "Premium",
                    ButtonName = "btnMonitoring",
                    ButtonText = "Monitoring",
                    ButtonImage = LoadEmbeddedRibbonPng("RibbonMonitoring.png", _valmeTia.Properties.Resources.RasatIkon_95),
                    Command = "1E1_MONITORING ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = " ",
                    ButtonName = "btnDownloadsCenter",
                    ButtonText = "İndirme\nMerkezi",
                    ButtonImage = CreateDownloadsRibbonIcon(),
                    Command = "1E1_DOWNLOADS ",
                    IsHugeButton = true
                },
                new RibbonButtonInfo
                {
                    PanelTitle = "Eğitim",
                    ButtonName = "btnVideoEgitimleri",
                    ButtonText = "Video\nEğitimleri",
                    ButtonImage = VideoEgitimleriPalette.CreateRibbonIconBitmap(),
                    Command = "1E1VIDEO ",
                    IsHugeButton = true
                }
            };
        }

        /// <summary>
        /// Wraps one button in its own panel titled with the descriptor's PanelTitle.
        /// </summary>
        private static RibbonPanel CreateSingleButtonPanel(RibbonButtonInfo info)
        {
            var source = new RibbonPanelSource { Title = info.PanelTitle };
            var panel = new RibbonPanel { Source = source };

            // Only Main Menu, Video Training and Downloads Centre start enabled. Every other
            // button waits for ApplyMenuRightsFromTemp.
            var button = new RibbonButton
            {
                Name = info.ButtonName,
                Text = info.ButtonText,
                ShowText = true,
                CommandParameter = info.Command,
                CommandHandler = new MyRibbonButtonCommandHandler(),
                IsEnabled = info.ButtonName == "btnMainMenu" || info.ButtonName == "btnVideoEgitimleri" || info.ButtonName == "btnDownloadsCenter"
            };

            // These names, plus Video Training, get the tall 110-pixel layout with a custom-fitted
            // icon.
            bool menuPremiumButton =
                info.ButtonName == "btnMonitoring" ||
                info.ButtonName == "btnTunnelCheck" ||
                info.ButtonName == "btnCorridorTools" ||
                info.ButtonName == "btnInfrastructure" ||
                info.ButtonName == "btnRasat" ||
                info.ButtonName == "btnTriEdit" ||
                info.ButtonName == "btnDownloadsCenter";

            if (menuPremiumButton || info.ButtonName == "btnVideoEgitimleri")
            {
                // Per-button icon canvas: for example Corridor Tools 96×76, Downloads Centre
                // 62×68, and Video Training, which matches none of the named cases, falls to
                // 76×76.
                int iconW = info.ButtonName == "btnMonitoring" ? 84 : info.ButtonName == "btnCorridorTools" ? 96 : info.ButtonName == "btnInfrastructure" ? 92 : info.ButtonName == "btnTunnelCheck" ? 84 : info.ButtonName == "btnRasat" ? 84 : info.ButtonName == "btnTriEdit" ? 84 : info.ButtonName == "btnDownloadsCenter" ? 62 : 76;
                int iconH = info.ButtonName == "btnDownloadsCenter" ? 68 : 76;
                var smallIcon = MakeFittedRibbonIcon(info.ButtonImage, 24, 24);
                var largeIcon = MakeFittedRibbonIcon(info.ButtonImage, iconW, iconH);
                // The fitted large icon is used for both Image and LargeImage.
                button.Image = largeIcon.ToBitmapImage();
                button.LargeImage = largeIcon.ToBitmapImage();
                smallIcon.Dispose();
                largeIcon.Dispose();
                button.ShowImage = true;
                button.ShowText = true;
                button.Size = HugeItemSize;
                button.Orientation = System.Windows.Controls.Orientation.Vertical;
                button.ResizeStyle = RibbonItemResizeStyles.NoResize;
                // Button width by name, for example Corridor Tools 108, Downloads Centre 78, Video
                // Training 84. Rasat and Tri-Edit fall through to 88.
                button.Width = info.ButtonName == "btnMonitoring" ? 96 : info.ButtonName == "btnCorridorTools" ? 108 : info.ButtonName == "btnInfrastructure" ? 102 : info.ButtonName == "btnTunnelCheck" ? 92 : info.ButtonName == "btnDownloadsCenter" ? 78 : info.ButtonName == "btnVideoEgitimleri" ? 84 : 88;
                button.Height = 110;
            }
            else if (info.IsHugeButton)
            {
                // This path requires ButtonImage to be a Bitmap. The cast throws for any other
                // Image type.
                button.Image = ((Bitmap)info.ButtonImage).ToBitmapImage();
                button.Size = HugeItemSize;
            }
            else
            {
                // Non-huge descriptors get a standard large button using only LargeImage.
                button.Size = RibbonItemSize.Large;
                button.LargeImage = ((Bitmap)info.ButtonImage).ToBitmapImage();
            }

            source.Items.Add(button);
            return panel;
        }

        #endregion

        #region Haklar
        /// <summary>
        /// Parses the rights string into ten flags and stores them in LicenseSession, then updates
        /// the tab's buttons. The flags are stored before the editor, ribbon and tab checks, so the
        /// session is updated even when the UI update is skipped.
        /// </summary>
        public static void ApplyMenuRightsFromTemp0(string temp)
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                         .DocumentManager.MdiActiveDocument?.Editor;

            var rawParts = temp.Split(',');
            // Example: "1, 0,1" gives flags[0] = true, flags[1] = false and flags[2] = true. Trim
            // makes " 1" count, and indexes 3 to 9 default to false because the string is shorter.
            var flags = new bool[10];
            for (int i = 0; i < flags.Length; i++)
                flags[i] = i < rawParts.Length && rawParts[i].Trim() == "1";

            // Global bayrakları set et
            LicenseSession.SessionOk = true;
            LicenseSession.Flags = flags;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                      .DocumentManager.MdiActiveDocument;

            // Without an active document editor, button states are not touched.
            if (ed == null) return;
            if (string.IsNullOrWhiteSpace(temp)) return;

            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) return;

            var tab = ribbon.FindTab("zennorel.NET");
            if (tab == null) return;

            // The string is parsed again into the same array, with the same result as above.
            var partsInternal = temp.Split(',');
            for (int i = 0; i < flags.Length; i++)
                flags[i] = i < partsInternal.Length && partsInternal[i].Trim() == "1";

            foreach (var panel in tab.Panels)
            {
                foreach (var btn in GetPanelButtons(panel))
                {
                    // Some indexes are shared: 0 for Surface and Coordinate System, 5 for
                    // Infrastructure, Rasat and Monitoring, and 9 for Corridor and Tri-Edit.
                    int? idx = btn.Name switch
                    {
                        "btnSurfaceVolume" => 0,
                        "btnCoordinateSystem" => 0,
                        "btnRouteEditor" => 1,
                        "btnSuperelevation" => 2,
                        "btnProfileEditor" => 3,
                        "btnPointEditor" => 4,
                        "btnInfrastructure" => 5,
                        "btnRasat" => 5,
                        "btnMonitoring" => 5,
                        "btnSectionEditor" => 6,
                        "btnTunnelCheck" => 7,
                        "btnCalculationTools" => 8,
                        "btnCorridorTools" => 9,
                        "btnTriEdit" => 9,
                        _ => null
                    };

                    // The three free buttons are forced on whatever the flags say. Buttons with no
                    // mapping keep their current state.
                    if (btn.Name == "btnMainMenu" || btn.Name == "btnVideoEgitimleri" || btn.Name == "btnDownloadsCenter")
                        btn.IsEnabled = true;
                    else if (idx.HasValue)
                        btn.IsEnabled = flags[idx.Value];
                }
            }
        }

        // Hak sırası: 0 Yüzey, 1 Güzergah, 2 Dever, 3 Profil, 4 Nokta, 5 Alt yapı,
        // 6 Kesit, 7 Tünel, 8 Hesap, 9 Koridor.
        public static void ApplyMenuRightsFromTemp(string temp)
        {
            // An empty or whitespace-only string returns before anything changes, so earlier
            // session flags and button states stay as they are.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                         .DocumentManager.MdiActiveDocument?.Editor;
            if (string.IsNullOrWhiteSpace(temp))
                return;

            // Exactly ten flags are kept. Missing positions become false, extra positions are
            // ignored, and only a trimmed "1" counts as granted.
            var raw = temp.Split(',');
            var flags = new bool[10];
            for (int i = 0; i < flags.Length; i++)
                flags[i] = i < raw.Length && raw[i].Trim() == "1";

            // The session is marked valid and its flags are replaced before the ribbon is checked,
            // so the rights take effect even if the tab does not exist yet.
            LicenseSession.SessionOk = true;
            LicenseSession.Flags = flags;
            try
            {
                // The diagnostic log is wrapped in its own try so a logging failure cannot stop
                // the buttons from being updated.
                LicenseV2Client.DebugLog("LICENSE-DIAG RIGHTS APPLIED | temp=" + temp + " | sessionOk=" + LicenseSession.SessionOk);
            }
            catch
            {
            }

            // When the ribbon or tab is missing, only the session is updated. CreateRibbonOnce
            // applies the rights again after it builds the tab.
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null) return;
            var tab = ribbon.FindTab("zennorel.NET");
            if (tab == null)
                return;

            foreach (var panel in tab.Panels)
            {
                foreach (var btn in GetPanelButtons(panel))
                {
                    // The mapping follows the right order listed above the method, with shared
                    // indexes. For example "0,1,0,0,0,1,0,0,0,0" enables Route Editor,
                    // Infrastructure, Rasat and Monitoring.
                    int? idx = btn.Name switch
                    {
                        "btnSurfaceVolume" => 0,
                        "btnCoordinateSystem" => 0,
                        "btnRouteEditor" => 1,
                        "btnSuperelevation" => 2,
                        "btnProfileEditor" => 3,
                        "btnPointEditor" => 4,
                        "btnInfrastructure" => 5,
                        "btnRasat" => 5,
                        "btnMonitoring" => 5,
                        "btnSectionEditor" => 6,
                        "btnTunnelCheck" => 7,
                        "btnCalculationTools" => 8,
                        "btnCorridorTools" => 9,
                        "btnTriEdit" => 9,
                        _ => null
                    };

                    // Main Menu, Video Training and Downloads Centre are always enabled. Every
                    // mapped button takes its flag, and unmapped buttons are left unchanged.
                    if (btn.Name == "btnMainMenu" || btn.Name == "btnVideoEgitimleri" || btn.Name == "btnDownloadsCenter")
                        btn.IsEnabled = true;
                    else if (idx.HasValue)
                        btn.IsEnabled = flags[idx.Value];
                    }
            }
        }
        #endregion
    }
}
