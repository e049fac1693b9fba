/*
 * Normalizes download-center category names and builds the category list given to clients.
 * Canonicalize trims the name, collapses whitespace runs, and maps case-insensitive matches onto
 * the exact spelling of the gift category or a default. BuildClientList starts from the defaults
 * in their order, then appends the canonicalized catalog names, skipping blank names and
 * case-insensitive duplicates through AddUnique.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace _valmeTia
{
    /// <summary>
    /// İndirme merkezi kategori sözlüğü.
    /// </summary>
    internal static class DownloadCenterCategoryCatalog
    {
        /// <summary>
        /// Not part of DefaultCategories, so BuildClientList includes it only when the catalog
        /// supplies it.
        /// </summary>
        internal const string LifetimeGiftCategory = "Süresiz Lisans Hediyeleri";

        internal static readonly string[] DefaultCategories =
        {
            "Android Uygulamaları",
            "Tip Kesit / PKT",
            "Örnek DWG / DWT",
            "Stil Dosyaları",
            "Blok / Şablon Dosyaları",
            "LandXML / XML",
            "Excel / CSV Örnekleri",
            "PDF / Doküman",
            "Kurulum Dosyaları",
            "Diğer",
        };

        /// <summary>Aynı kanonik biçim için kırpma + çoklu boşluk.</summary>
        internal static string Canonicalize(string value)
        {
            string s = (value ?? string.Empty).Trim();
            // For example, "  pdf   /  doküman " becomes "pdf / doküman", which then matches "PDF
            // / Doküman" below.
            s = Regex.Replace(s, @"\s+", " ");
            if (s.Length == 0)
                return string.Empty;

            if (string.Equals(s, LifetimeGiftCategory, StringComparison.OrdinalIgnoreCase))
                return LifetimeGiftCategory;
            foreach (var d in DefaultCategories)
            {
                if (string.Equals(s, d, StringComparison.OrdinalIgnoreCase))
                    return d;
            }

            // Names that match nothing keep the caller's casing.
            return s;
        }

        internal static List<string> BuildClientList(IEnumerable<string> catalogCategories)
        {
            var list = new List<string>();
            foreach (var d in DefaultCategories)
                AddUnique(list, d);
            if (catalogCategories != null)
            {
                foreach (var c in catalogCategories)
                    AddUnique(list, Canonicalize(c));
            }

            return list;
        }

        private static void AddUnique(List<string> list, string value)
        {
            if (list == null || string.IsNullOrWhiteSpace(value))
                return;
            // When names differ only in case, the first spelling added is the one kept.
            if (!list.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase)))
                list.Add(value);
        }
    }
}
