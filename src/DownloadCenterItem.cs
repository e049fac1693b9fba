/*
 * Holds one download-center entry's catalogue, access and client-install data, and turns it into
 * display strings. `IsLocked` comes from `AccessState`. `BadgeText` checks its states in a fixed
 * order, so only the first matching badge is shown. `SizeText` turns `FileSize` into a short unit
 * label and hides it for locked items.
 */
using System;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace _valmeTia
{
    internal sealed class DownloadCenterItem
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string Updated { get; set; }
        public string Flags { get; set; }
        public string InstallMode { get; set; }
        public string FeatureId { get; set; }
        public bool IsGift { get; set; }
        public bool IsNew { get; set; }
        public bool IsProtected { get; set; }
        public string AccessState { get; set; }
        public string AccessMessage { get; set; }
        public string ContentRevision { get; set; }
        public int MinCivil3D { get; set; }
        public int MaxCivil3D { get; set; }
        public string PackageKind { get; set; }
        /// <summary>
        /// Case-insensitive match, so "Legacy-DLL" also counts; a null `PackageKind` gives false.
        /// </summary>
        public bool IsLegacyCivilPackage { get { return string.Equals(PackageKind, "legacy-dll", StringComparison.OrdinalIgnoreCase); } }
        public bool ClientInstalled { get; set; }
        public bool ClientCurrent { get; set; }
        public bool ClientRuntimeBlocked { get; set; }
        public string ClientRuntimeMessage { get; set; }
        public bool ClientRepairRequired { get; set; }
        public string ClientRepairMessage { get; set; }
        /// <summary>
        /// A null or blank `AccessState` means unlocked; any other value except "ready" (any
        /// casing) locks the item.
        /// </summary>
        public bool IsLocked { get { return !string.IsNullOrWhiteSpace(AccessState) && !string.Equals(AccessState, "ready", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// The order sets priority: lock states win over runtime and repair problems, which win
        /// over install or gift badges.
        /// </summary>
        public string BadgeText
        {
            get
            {
                if (IsLocked && IsGift && IsNew) return "YENİ • HEDİYE • KİLİTLİ";
                if (IsLocked && IsGift) return "HEDİYE • KİLİTLİ";
                if (IsLocked) return "KİLİTLİ";
                if (ClientRuntimeBlocked) return "RUNTIME EKSİK";
                if (ClientRepairRequired) return "ONARIM GEREKLİ";
                // For protected items, install state decides the badge, and "YENİ" is returned
                // even when `IsNew` is false.
                if (IsProtected)
                {
                    if (ClientInstalled && ClientCurrent) return IsGift ? "HEDİYE • GÜNCEL" : "GÜNCEL";
                    if (ClientInstalled) return IsGift ? "HEDİYE • GÜNCELLE" : "GÜNCELLE";
                    if (IsGift && IsNew) return "YENİ • HEDİYE";
                    if (IsGift) return "HEDİYE";
                    return "YENİ";
                }
                // Unprotected items show no badge when neither gift nor new is set.
                if (IsGift && IsNew) return "YENİ • HEDİYE";
                if (IsGift) return "HEDİYE";
                if (IsNew) return "YENİ";
                return string.Empty;
            }
        }

        public string SizeText
        {
            get
            {
                // Locked items hide their size, as do zero or negative sizes.
                if (IsLocked) return "-";
                if (FileSize <= 0) return "-";
                double value = FileSize;
                string[] units = new[] { "B", "KB", "MB", "GB" };
                int unitIndex = 0;
                // Divides by 1024 until below 1024 or at GB, so 1536 gives 1.5 KB and 2^40 bytes
                // gives 1024 GB.
                while (value >= 1024d && unitIndex < units.Length - 1)
                {
                    value /= 1024d;
                    unitIndex++;
                }
                // Bytes print as whole numbers (500 B); larger units keep up to two decimals.
                return value.ToString(unitIndex == 0 ? "0" : "0.##") + " " + units[unitIndex];
            }
        }
    }
}
