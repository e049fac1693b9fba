/*
 * Plain data holders with no behavior: snapshots of drawing lines as ObjectId, handle and
 * endpoints; closed loops as corner point lists plus the handles of their lines; corner point
 * candidates; and per-component report rows, gathered into two result containers. Every list field
 * starts empty, so code filling these objects can add without null checks.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    internal sealed class TemelKenarOkumaSonucu
    {
        public List<TemelLineSnapshot> AgKenarlar = new List<TemelLineSnapshot>();
        public List<TemelKapaliCevrim> KapaliPolylineler = new List<TemelKapaliCevrim>();
        public List<TemelKapanmaRaporu> Rapor = new List<TemelKapanmaRaporu>();
    }

    internal sealed class TemelLineSnapshot
    {
        public ObjectId Id;
        public string Handle;
        public Point3d Start;
        public Point3d End;
        /// <summary>
        /// A snapshot counts as extendable and typed LINE unless its creator overrides these
        /// defaults.
        /// </summary>
        public bool CanExtend = true;
        public string KaynakTuru = "LINE";
    }

    internal sealed class TemelKoseNoktaAdayi
    {
        public string Tip;
        public int TemelNo;
        public string Kaynak;
        public string Kod;
        /// <summary>
        /// Nullable, so a candidate can exist without this number.
        /// </summary>
        public uint? CogoNo;
        public Point3d Konum;
        public string Aciklama;
        public string OznitelikDegeri;
        public string Durum;
    }

    internal sealed class TemelKapanmaRaporu
    {
        public string Bilesen;
        public string Durum;
        public string Kenarlar;
        public string Detay;
        /// <summary>
        /// Nullable, so a report row can carry no distance.
        /// </summary>
        public double? Mesafe;
    }

    internal sealed class TemelKapaliCevrim
    {
        public int No;
        public string KaynakTuru = "LINE / Hibrit";
        /// <summary>
        /// Stays ObjectId.Null unless a source polyline id is assigned.
        /// </summary>
        public ObjectId KaynakPolylineId = ObjectId.Null;
        public List<Point3d> Koseler = new List<Point3d>();
        public List<string> LineHandlelari = new List<string>();
    }

    internal sealed class TemelKoseAnalizSonucu
    {
        public List<TemelKapaliCevrim> KapaliCevrimler = new List<TemelKapaliCevrim>();
        public List<TemelKapanmaRaporu> Rapor = new List<TemelKapanmaRaporu>();
    }
}
