/*
 * Pairs three parallel lists item by item into (code, code, value) triples and prints them grouped
 * by the first code. Groups appear in ascending order, and rows inside each group are sorted by
 * the second code.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia
{
    internal class CodePairGroupingSample
    {
        private static void Main(string[] args)
        {
            var dizi1 = new List<string> {
                "PE5",
                "PE5",
                "PE5",
                "PE5",
                "PE5",
                "PE5",
                "PE5",
                "PE5",
                "PE5",
                "PE5",
                "PE5",
                "PE5",
                "PE5",
                "PE5",
                "N2",
                "N2",
                "N2",
                "N2",
                "N2",
                "N2",
                "N2",
                "N2",
                "N2",
                "N2",
                "N2",
                "N2",
                "N2",
                "N2"};
            // This list and dizi3 hold 27 entries while dizi1 holds 28, so Zip drops the last "N2"
            // of dizi1.
            var dizi2 = new List<string> {
                "PE4",
                "N2",
                "100",
                "100",
                "N2",
                "PE4",
                "PE4",
                "N2",
                "100",
                "N2",
                "PE4",
                "N2",
                "100",
                "100",
                "PE4",
                "PE114",
                "PE114",
                "PE5",
                "PE5",
                "PE114",
                "PE114",
                "PE5",
                "PE114",
                "PE114",
                "PE5",
                "PE5",
                "PE5"};
            var dizi3 = new List<double> {
                0.0001,
                77.6407,
                208.8217,
                8.8223,
                277.6409,
                199.9993,
                399.9999,
                77.6414,
                208.8226,
                277.6409,
                199.9994,
                77.6413,
                208.8219,
                8.8224,
                199.9994,
                8.8224,
                399.9999,
                400d,
                336.8552,
                136.8547,
                199.9998,
                0.0002,
                400d,
                336.8553,
                136.8551,
                199.9999,
                199.9996
            };
            // Both Zip calls stop at the shorter input, giving 27 triples. GroupBy keys on the
            // first code and OrderBy sorts the keys with the default string comparison, so the
            // "N2" group prints before "PE5". Inside a group, OrderBy on the second code compares
            // character by character, so "PE114" comes before "PE4" because '1' sorts before '4'.
            // Equal codes keep their original list order because OrderBy is stable.
            var kombineEdilmisVeriler = dizi1
                .Zip(dizi2, (x, y) => new Tuple<string, string>(x, y))
                .Zip(dizi3, (x, z) => new Tuple<string, string, double>(x.Item1, x.Item2, z))
                .GroupBy(x => x.Item1)
                .OrderBy(x => x.Key)
                .SelectMany(x => x.OrderBy(y => y.Item2).Select(y => string.Format("{0}\t{1}\t{2}", y.Item1, y.Item2, y.Item3)));
            foreach (string item in kombineEdilmisVeriler)
            {
                Console.WriteLine(item);
            }
            // Waits for Enter so the console window stays open after printing.
            Console.ReadLine();
        }
    }
}
