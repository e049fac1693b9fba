/*
 * Turns a set of surface samples into a stepped wall design along the chainage (Km). Each sample
 * gets a required perde top (the chosen reference surface plus a clearance) and a required temel
 * top (the lower of terrain and reference, minus a cover); the chainage is then split into ANO
 * intervals. YenidenDengele rebuilds everything derived from the ANOs in a fixed order: ANO perde
 * tops and their step limits, flat perde pieces, a stepped temel profile kept below the perde,
 * per-ANO heights, type assignment, and per-sample values read back from the pieces. All stages
 * read and mutate one shared DuvarTasarimSonucu in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia
{
    internal static class DuvarTasarimMotoru
    {
        /// <summary>
        /// Builds a new result from raw samples. Throws when fewer than two samples are given, and
        /// falls back to default criteria when kriterler is null.
        /// </summary>
        public static DuvarTasarimSonucu Hesapla(IList<DuvarHamOrnek> hamOrnekler, DuvarKriterleri kriterler, IList<DuvarTipKriteri> tipKriterleri)
        {
            if (hamOrnekler == null || hamOrnekler.Count < 2) throw new InvalidOperationException("Duvar hesabı için yeterli yüzey örneği bulunamadı.");
            if (kriterler == null) kriterler = new DuvarKriterleri();
            // Normalize runs on the passed-in criteria object itself, and that same instance is
            // stored on the result.
            kriterler.Normalize();
            DuvarTasarimSonucu sonuc = new DuvarTasarimSonucu(); sonuc.Kriterler = kriterler;
            // Sorting by Km lets later passes use neighbour distances and take the first and last
            // Km as the design ends; sonuc.Ornekler inherits this order.
            List<DuvarHamOrnek> ham = hamOrnekler.OrderBy(x => x.Km).ToList();
            for (int i = 0; i < ham.Count; i++)
            {
                DuvarHamOrnek h = ham[i];
                double reference = UstReferansKotu(h, kriterler.UstKotReferansi);
                // The temel cover is measured from whichever surface is lower, independent of the
                // UstKotReferansi mode used for the perde top.
                double excavationRef = Math.Min(h.AraziKotu, h.ReferansKotu);
                var o = new DuvarTasarimOrnegi();
                o.Km = h.Km; o.X = h.X; o.Y = h.Y;
                o.AraziKotu = h.AraziKotu; o.ReferansKotu = h.ReferansKotu;
                // Example: reference 102.0 with MinPerdeYuzeyUstu 0.5 gives 102.5; terrain 101.0,
                // reference 102.0 and MinTemelOrtu 1.2 give a required temel top of 99.8.
                o.GerekliPerdeUstKotu = reference + kriterler.MinPerdeYuzeyUstu;
                o.GerekliTemelUstKotu = excavationRef - kriterler.MinTemelOrtu;
                o.PerdeUstKotu = o.GerekliPerdeUstKotu;
                o.TemelUstKotu = o.GerekliTemelUstKotu;
                o.SolTemelHedefGenisligi = h.SolTemelHedefGenisligi;
                o.SagTemelHedefGenisligi = h.SagTemelHedefGenisligi;
                sonuc.Ornekler.Add(o);
            }
            UstProfilMaksimumEgitimZarfi(sonuc.Ornekler, kriterler.MaxPerdeEgitimYuzde / 100.0);
            AnoGruplariniOlustur(sonuc);
            YenidenDengele(sonuc, tipKriterleri);
            return sonuc;
        }

        /// <summary>
        /// Reruns only the rebuild, keeping the existing ANO boundaries and any Manuel type names.
        /// It returns silently when there is no result, fewer than two samples or no ANOs.
        /// </summary>
        public static void MevcutAnoSinirlariylaYenidenHesapla(DuvarTasarimSonucu sonuc, IList<DuvarTipKriteri> tipKriterleri)
        {
            if (sonuc == null || sonuc.Ornekler.Count < 2 || sonuc.Anolar.Count == 0) return;
            if (sonuc.Kriterler == null) sonuc.Kriterler = new DuvarKriterleri();
            sonuc.Kriterler.Normalize();
            YenidenDengele(sonuc, tipKriterleri);
        }

        /// <summary>
        /// Order matters: the perde pieces must exist before the temel is clipped under them. The
        /// temel is clipped, step-limited and clipped again before merging, so heights and types
        /// see the final temel pieces.
        /// </summary>
        private static void YenidenDengele(DuvarTasarimSonucu sonuc, IList<DuvarTipKriteri> tipKriterleri)
        {
            // Clearing first makes repeated runs on the same result start from empty warnings and
            // pieces, rather than appending to the previous run.
            sonuc.Uyarilar.Clear(); sonuc.PerdeUstParcalari.Clear(); sonuc.TemelUstParcalari.Clear();
            // Paket 2: Önce ANO bazlı kot — her ANO aralığının MAX üst kotu
            AnoPerdeKotlariniHesapla(sonuc);
            // Paket 3: Üst kademe sınırını ANO sırasında uygula
            PerdeKademeKisitlariniUygula(sonuc.Anolar,
                sonuc.Kriterler.MinPerdeKademe, sonuc.Kriterler.MaxPerdeKademe);
            PerdeParcalariniAnoDanOlustur(sonuc);
            TemelProfiliniOlustur(sonuc);
            TemeliPerdeAltindaTut(sonuc);
            // Paket 4: Alt kademe sınırı temel profilinde uygula
            TemelParcaKademeKisitlariniUygula(sonuc.TemelUstParcalari,
                sonuc.Kriterler.MinTemelKademe, sonuc.Kriterler.MaxTemelKademe);
            TemeliPerdeAltindaTut(sonuc);
            TemelParcalariniBirlestir(sonuc.TemelUstParcalari);
            AnoYukseklikleriniTemelProfilindenHesapla(sonuc);
            TipleriAta(sonuc, tipKriterleri);
            OrnekleriProfilSonucuylaGuncelle(sonuc);
        }

        /// <summary>
        /// Any mode other than the three named ones falls to the default, which uses the higher of
        /// the terrain and reference surfaces.
        /// </summary>
        private static double UstReferansKotu(DuvarHamOrnek h, DuvarUstKotReferansi mod)
        {
            switch (mod)
            {
                case DuvarUstKotReferansi.Arazi: return h.AraziKotu;
                case DuvarUstKotReferansi.ReferansYuzeyi: return h.ReferansKotu;
                case DuvarUstKotReferansi.DusukOlan: return Math.Min(h.AraziKotu, h.ReferansKotu);
                default: return Math.Max(h.AraziKotu, h.ReferansKotu);
            }
        }

        /// <summary>
        /// Only ever raises points, so the profile never drops below its input. The forward pass
        /// limits how fast the profile may fall going up-chainage, and the backward pass limits how
        /// fast it may fall going down-chainage. Together they leave every neighbour slope at most
        /// maxSlope. Example: slope 0.1, tops 5.0 and 2.0 at km 0 and 10; the forward pass lifts
        /// the second to 4.0, and the backward pass leaves 5.0 alone. The envelope is skipped when
        /// maxSlope is zero or negative.
        /// </summary>
        private static void UstProfilMaksimumEgitimZarfi(List<DuvarTasarimOrnegi> p, double maxSlope)
        {
            if (p == null || p.Count < 2 || maxSlope <= 0) return;
            for (int i=1;i<p.Count;i++)
            {
                // The tiny minimum distance avoids a zero step for duplicate Km; such points end
                // up equal to the higher of the pair.
                double d=Math.Max(0.000001,p[i].Km-p[i-1].Km);
                double lower=p[i-1].PerdeUstKotu-maxSlope*d;
                if (p[i].PerdeUstKotu<lower) p[i].PerdeUstKotu=lower;
            }
            for (int i=p.Count-2;i>=0;i--)
            {
                double d=Math.Max(0.000001,p[i+1].Km-p[i].Km);
                double lower=p[i+1].PerdeUstKotu-maxSlope*d;
                if (p[i].PerdeUstKotu<lower) p[i].PerdeUstKotu=lower;
            }
        }

        /// <summary>
        /// Splits the total length into equal ANO widths near the preferred width, widening the
        /// count until widths fit MaxAnoGenisligi.
        /// </summary>
        private static void AnoGruplariniOlustur(DuvarTasarimSonucu sonuc)
        {
            var p=sonuc.Ornekler; var k=sonuc.Kriterler;
            double bas=p[0].Km, bit=p[p.Count-1].Km, uzunluk=bit-bas;
            double hedef=Math.Max(k.MinAnoGenisligi,k.TercihAnoGenisligi);
            // Example: length 47 and target 10 round to 5 ANOs of 9.4; with a maximum of 8 the
            // loop below moves to 6 ANOs of about 7.83.
            int adet=Math.Max(1,(int)Math.Round(uzunluk/hedef,MidpointRounding.AwayFromZero));
            while (uzunluk/adet > k.MaxAnoGenisligi+1e-9) adet++;
            double genisHedef=uzunluk/adet;
            // If the widths are below the minimum, the count is recomputed from the minimum width
            // by flooring, which can only reduce it.
            if (genisHedef<k.MinAnoGenisligi && adet>1)
            {
                adet=Math.Max(1,(int)Math.Floor(uzunluk/k.MinAnoGenisligi));
                genisHedef=uzunluk/adet;
            }
            for (int i=0;i<adet;i++)
            {
                // The last ANO ends exactly at the final Km, so accumulated floating error cannot
                // leave a gap at the end.
                double s=bas+genisHedef*i, e=(i==adet-1)?bit:bas+genisHedef*(i+1);
                DuvarAno ano=new DuvarAno();
                ano.No=i+1; ano.BaslangicKm=s; ano.BitisKm=e;
                sonuc.Anolar.Add(ano);
            }
        }

        private static void AnoPerdeKotlariniHesapla(DuvarTasarimSonucu sonuc)
        {
            // Resets to the required tops before re-applying the envelope, so a rerun does not
            // build on raised values from an earlier run.
            foreach (DuvarTasarimOrnegi o in sonuc.Ornekler) o.PerdeUstKotu = o.GerekliPerdeUstKotu;
            UstProfilMaksimumEgitimZarfi(sonuc.Ornekler, sonuc.Kriterler.MaxPerdeEgitimYuzde / 100.0);
            foreach (DuvarAno ano in sonuc.Anolar)
            {
                var aralik=OrnekleriAraliktaAl(sonuc.Ornekler,ano.BaslangicKm,ano.BitisKm);
                if (aralik.Count==0) continue;
                // The ANO perde top is the highest enveloped value inside it, so the flat top
                // covers every sample in the interval. The loop skips an ANO only when the sample
                // list is empty, and that ANO keeps its previous value.
                ano.PerdeUstKotu=aralik.Max(x=>Math.Max(x.GerekliPerdeUstKotu,x.PerdeUstKotu));
            }
        }

        /// <summary>
        /// Returns the samples inside [bas, bit] with a 1e-8 tolerance, so a sample on a shared
        /// boundary belongs to both ANOs. If none lie inside, it returns the single sample nearest
        /// the interval midpoint.
        /// </summary>
        private static List<DuvarTasarimOrnegi> OrnekleriAraliktaAl(List<DuvarTasarimOrnegi> ornekler,double bas,double bit)
        {
            var list=ornekler.Where(x=>x.Km>=bas-1e-8 && x.Km<=bit+1e-8).ToList();
            if (list.Count>0) return list;
            var en=ornekler.OrderBy(x=>Math.Abs(x.Km-(bas+bit)*.5)).FirstOrDefault();
            if (en!=null) list.Add(en);
            return list;
        }

        /// <summary>Paket 3: Üst kademe (perde/duvar üst kotu) sınırlandırması.
        /// ANO bazında — her ardışık ANO çifti arasındaki fark minStep'ten küçükse MAX alınır;
        /// ardından delta maxStep'i aşarsa yükseltilir.</summary>
        private static void PerdeKademeKisitlariniUygula(List<DuvarAno> anolar, double minStep, double maxStep)
        {
            if (anolar == null || anolar.Count < 2) return;
            // --- Min kademe: çok küçük artışları MAX başlangıca çek ---
            if (minStep > 1e-9)
            {
                // The pass count is capped at twice the ANO count, so a chain of merges that keeps
                // changing still terminates.
                for (int iter = 0; iter < anolar.Count * 2; iter++)
                {
                    bool degisti = false;
                    for (int i = 1; i < anolar.Count; i++)
                    {
                        double delta = Math.Abs(anolar[i].PerdeUstKotu - anolar[i - 1].PerdeUstKotu);
                        // Equal neighbours are left alone. Only non-zero differences below minStep
                        // are removed, by lifting both to the higher top. Example: 10.0 and 10.2
                        // with minStep 0.5 both become 10.2.
                        if (delta > 1e-9 && delta < minStep - 1e-9)
                        {
                            double max = Math.Max(anolar[i].PerdeUstKotu, anolar[i - 1].PerdeUstKotu);
                            if (Math.Abs(anolar[i].PerdeUstKotu - max) > 1e-9 ||
                                Math.Abs(anolar[i - 1].PerdeUstKotu - max) > 1e-9)
                            {
                                anolar[i].PerdeUstKotu = max;
                                anolar[i - 1].PerdeUstKotu = max;
                                degisti = true;
                            }
                        }
                    }
                    if (!degisti) break;
                }
            }
            // --- Max kademe: ardışık ANO farkı maxStep'i aşıyorsa yükselt ---
            if (maxStep > 1e-9 && maxStep < 9998.0)
            {
                // A maxStep of 9998 or more counts as no limit. The passes below only raise the
                // lower side, so a perde top never falls below its required value.
                for (int iter = 0; iter < anolar.Count * 4; iter++)
                {
                    bool degisti = false;
                    for (int i = 1; i < anolar.Count; i++)
                    {
                        double ust1 = anolar[i - 1].PerdeUstKotu;
                        double ust2 = anolar[i].PerdeUstKotu;
                        // Example: maxStep 1.0 with tops 10.0 then 12.5 lifts the first to 11.5.
                        if (ust2 - ust1 > maxStep + 1e-9)
                        {
                            anolar[i - 1].PerdeUstKotu = ust2 - maxStep;
                            degisti = true;
                        }
                        else if (ust1 - ust2 > maxStep + 1e-9)
                        {
                            anolar[i].PerdeUstKotu = ust1 - maxStep;
                            degisti = true;
                        }
                    }
                    if (!degisti) break;
                }
            }
        }

        private static void PerdeParcalariniAnoDanOlustur(DuvarTasarimSonucu sonuc)
        {
            sonuc.PerdeUstParcalari.Clear();
            foreach (DuvarAno ano in sonuc.Anolar.OrderBy(x => x.BaslangicKm))
            {
                // Zero-length ANOs are skipped. Adjacent ANOs with the same top extend the
                // previous piece instead of starting a new one.
                if (ano.BitisKm <= ano.BaslangicKm + 1e-9) continue;
                DuvarKotParcasi son = sonuc.PerdeUstParcalari.LastOrDefault();
                if (son != null && Math.Abs(son.BitisKm - ano.BaslangicKm) < 1e-7 && Math.Abs(son.Kot - ano.PerdeUstKotu) < 1e-7)
                    son.BitisKm = ano.BitisKm;
                else
                    sonuc.PerdeUstParcalari.Add(new DuvarKotParcasi { BaslangicKm = ano.BaslangicKm, BitisKm = ano.BitisKm, Kot = ano.PerdeUstKotu });
            }
        }

        private static void TemelProfiliniOlustur(DuvarTasarimSonucu sonuc)
        {
            sonuc.TemelUstParcalari.Clear();
            var p = sonuc.Ornekler.OrderBy(x=>x.Km).ToList();
            if (p.Count<2) return;
            // Works on a copy of the required temel tops, so the samples' own required values stay
            // unchanged.
            double[] ham=p.Select(x=>x.GerekliTemelUstKotu).ToArray();
            // Önce profil üzerinde komşu noktalar arasındaki farkı kontrol et: fark > maxStep ise
            // yüksek olan noktayı komşusunun maxStep üstüne indir.
            double maxStep = sonuc.Kriterler.MaxTemelKademe;
            double minStep = sonuc.Kriterler.MinTemelKademe;
            // Both passes only lower the higher point to its neighbour plus maxStep. A point more
            // than maxStep below its neighbour is never raised.
            if (maxStep > 1e-9 && maxStep < 9998.0)
            {
                for (int iter = 0; iter < p.Count * 2; iter++)
                {
                    bool degisti = false;
                    for (int i = 1; i < ham.Length; i++)
                    {
                        double delta = ham[i] - ham[i - 1];
                        if (Math.Abs(delta) > maxStep + 1e-9)
                        {
                            // Max kademeyi aşan değişimi doğrudan kısıtla
                            double sinir = ham[i - 1] + maxStep;
                            if (ham[i] > sinir + 1e-9) { ham[i] = sinir; degisti = true; }
                        }
                    }
                    // Geriye doğru da dene (son noktadan buraya)
                    for (int i = ham.Length - 2; i >= 0; i--)
                    {
                        double delta = ham[i + 1] - ham[i];
                        if (Math.Abs(delta) > maxStep + 1e-9)
                        {
                            double sinir = ham[i + 1] + maxStep;
                            if (ham[i] > sinir + 1e-9) { ham[i] = sinir; degisti = true; }
                        }
                    }
                    if (!degisti) break;
                }
            }
            // Walks the points keeping an open segment (segBas, segKot). A point whose change from
            // segKot is below minStep is absorbed into the segment, and otherwise the segment
            // closes at that point's Km.
            double segBas=p[0].Km;
            double segKot=ham[0];
            for (int i=1;i<p.Count;i++)
            {
                double kot=ham[i];
                double deltaFromCurrent=kot-segKot;
                bool suppress=Math.Abs(deltaFromCurrent)<minStep-1e-9 && minStep>1e-9;
                if (suppress)
                {
                    // Lowering segKot lowers the whole open segment back to segBas, so absorbed
                    // points never sit above the temel. Example: minStep 0.5 with 3.0, 2.8, 4.0
                    // gives one piece at 2.8, then a step up to 4.0.
                    if (kot<segKot) segKot=kot; // submerged: keep minimum
                    continue;
                }
                // The new segment's elevation is capped at the previous one plus maxStep.
                if (maxStep>1e-9 && maxStep<9998.0 && kot>segKot+maxStep) kot=segKot+maxStep;
                // Duplicate Km values would give a zero-length piece, so none is added, but the
                // segment still moves on.
                if (p[i].Km>segBas+1e-9)
                    sonuc.TemelUstParcalari.Add(new DuvarKotParcasi { BaslangicKm=segBas, BitisKm=p[i].Km, Kot=segKot });
                segBas=p[i].Km; segKot=kot;
            }
            double bit=p[p.Count-1].Km;
            if (bit>segBas+1e-9)
                sonuc.TemelUstParcalari.Add(new DuvarKotParcasi { BaslangicKm=segBas,BitisKm=bit,Kot=segKot });
            // The list stays empty only when all samples share one Km. A single piece at the
            // lowest required value is then used.
            if (sonuc.TemelUstParcalari.Count==0)
                sonuc.TemelUstParcalari.Add(new DuvarKotParcasi { BaslangicKm=p[0].Km,BitisKm=p[p.Count-1].Km,Kot=ham.Min() });
            TemelParcaKademeKisitlariniUygula(sonuc.TemelUstParcalari, minStep, maxStep);
            TemelParcalariniBirlestir(sonuc.TemelUstParcalari);
        }

        /// <summary>
        /// Expects pieces in Km order. Both limits only lower elevations: small steps flatten both
        /// pieces to the lower, and oversized steps bring the higher piece down to the other plus
        /// maxStep.
        /// </summary>
        private static void TemelParcaKademeKisitlariniUygula(List<DuvarKotParcasi> p, double minStep, double maxStep)
        {
            if (p == null || p.Count < 2) return;
            if (minStep>1e-9)
            {
                for (int iter=0; iter<p.Count*3; iter++)
                {
                    bool changed=false;
                    for (int i=1;i<p.Count;i++)
                    {
                        double d=Math.Abs(p[i].Kot-p[i-1].Kot);
                        if (d>1e-9 && d<minStep-1e-9)
                        {
                            // Example: pieces at 99.8 and 100.1 with minStep 0.5 both become 99.8.
                            double keep=Math.Min(p[i].Kot,p[i-1].Kot); // submerged: choose lower elevation
                            p[i].Kot=keep; p[i-1].Kot=keep; changed=true;
                        }
                    }
                    if (!changed) break;
                }
            }
            if (maxStep>1e-9 && maxStep<9998.0)
            {
                for (int iter=0; iter<p.Count*5; iter++)
                {
                    bool changed=false;
                    for (int i=1;i<p.Count;i++)
                    {
                        double s=p[i-1].Kot, k=p[i].Kot;
                        if (k-s>maxStep+1e-9) { p[i].Kot=s+maxStep; changed=true; }
                        else if (s-k>maxStep+1e-9) { p[i-1].Kot=k+maxStep; changed=true; }
                    }
                    if (!changed) break;
                }
            }
        }

        /// <summary>
        /// Lowers each temel piece to the lowest perde piece that truly overlaps it, and records a
        /// warning for each piece it lowers.
        /// </summary>
        private static void TemeliPerdeAltindaTut(DuvarTasarimSonucu sonuc)
        {
            if (sonuc.TemelUstParcalari.Count==0 || sonuc.PerdeUstParcalari.Count==0) return;
            foreach(DuvarKotParcasi temel in sonuc.TemelUstParcalari)
            {
                var perdeler=sonuc.PerdeUstParcalari
                    .Where(x=>AraliklarCakisiyor(temel.BaslangicKm,temel.BitisKm,x.BaslangicKm,x.BitisKm)).ToList();
                if (perdeler.Count==0) continue;
                // Pieces that only touch a perde piece at an endpoint count as non-overlapping and
                // are left as they are.
                double minPerde=perdeler.Min(x=>x.Kot);
                if (temel.Kot>minPerde)
                {
                    temel.Kot=minPerde;
                    sonuc.Uyarilar.Add("Temel üst kotu km "+temel.BaslangicKm.ToString("0.###")+"-"+temel.BitisKm.ToString("0.###")+" aralığında komşu perde üst kotunu aşmaması için aşağı indirildi.");
                }
            }
        }

        /// <summary>
        /// Overlap must exceed 1e-9, so intervals that share only an endpoint are not treated as
        /// overlapping.
        /// </summary>
        private static bool AraliklarCakisiyor(double a0,double a1,double b0,double b1)
        {
            return Math.Min(a1,b1)>Math.Max(a0,b0)+1e-9;
        }

        /// <summary>
        /// Sorts by start and then scans backwards, so RemoveAt never shifts an index still to be
        /// visited. A chain of equal touching pieces collapses into the earliest one.
        /// </summary>
        private static void TemelParcalariniBirlestir(List<DuvarKotParcasi> p)
        {
            if (p==null || p.Count<2) return;
            p.Sort((x,y)=>x.BaslangicKm.CompareTo(y.BaslangicKm));
            for (int i=p.Count-1;i>0;i--)
            {
                var a=p[i-1]; var b=p[i];
                if (Math.Abs(a.BitisKm-b.BaslangicKm)<1e-7 && Math.Abs(a.Kot-b.Kot)<1e-7)
                {
                    a.BitisKm=b.BitisKm; p.RemoveAt(i);
                }
            }
        }

        private static void AnoYukseklikleriniTemelProfilindenHesapla(DuvarTasarimSonucu sonuc)
        {
            foreach(DuvarAno ano in sonuc.Anolar)
            {
                var alanlar=sonuc.TemelUstParcalari.Where(x=>AraliklarCakisiyor(ano.BaslangicKm,ano.BitisKm,x.BaslangicKm,x.BitisKm)).ToList();
                // The fallback covers an ANO that overlaps no temel piece, using the lowest
                // required temel top among its samples, with HMin equal to HMax.
                if (alanlar.Count==0)
                {
                    var ornekler=OrnekleriAraliktaAl(sonuc.Ornekler,ano.BaslangicKm,ano.BitisKm);
                    ano.TemelUstKotu=ornekler.Min(x=>x.GerekliTemelUstKotu);
                    ano.HMin=Math.Max(0,ano.PerdeUstKotu-ano.TemelUstKotu);
                    ano.HMax=ano.HMin;
                    continue;
                }
                double minKot=alanlar.Min(x=>x.Kot);
                double maxKot=alanlar.Max(x=>x.Kot);
                ano.TemelUstKotu=minKot;
                // Example: perde 12.0 over temel pieces at 8.0 and 9.0 gives a temel top of 8.0,
                // HMin 3.0 and HMax 4.0; negative heights are clamped to 0.
                ano.HMin=Math.Max(0,ano.PerdeUstKotu-maxKot);
                ano.HMax=Math.Max(0,ano.PerdeUstKotu-minKot);
            }
        }

        /// <summary>
        /// Active, named rules are tried in Oncelik order, then by MaxH, and the first one
        /// accepting the ANO's HMax wins.
        /// </summary>
        private static void TipleriAta(DuvarTasarimSonucu sonuc,IList<DuvarTipKriteri> tipKriterleri)
        {
            var kurallar=(tipKriterleri==null) ? new List<DuvarTipKriteri>() :
                tipKriterleri.Where(x=>x!=null && x.Aktif && !string.IsNullOrWhiteSpace(x.TipAdi))
                    .OrderBy(x=>x.Oncelik).ThenBy(x=>x.MaxH).ToList();
            foreach(DuvarAno ano in sonuc.Anolar)
            {
                DuvarTipKriteri uygun=kurallar.FirstOrDefault(x=>x.Uygun(ano.HMax));
                if (uygun==null)
                {
                    // When no rule accepts HMax, the name is set to TİP YOK even for Manuel ANOs.
                    // A matching rule, however, never overwrites a Manuel name.
                    ano.TipAdi="TİP YOK";
                    sonuc.Uyarilar.Add("Ano "+ano.No.ToString()+" için Hmax="+ano.HMax.ToString("0.###")+" m değerini karşılayan aktif tipkesit kriteri bulunamadı.");
                }
                else if (!ano.Manuel) ano.TipAdi=uygun.TipAdi;
            }
        }

        /// <summary>
        /// Returns the elevation of the first piece containing km (with a 1e-8 tolerance), so at a
        /// shared boundary the earlier piece in list order wins. Otherwise it uses the piece with
        /// the nearest endpoint, and falls back to the given value when there are no pieces.
        /// </summary>
        private static double ProfilKotu(List<DuvarKotParcasi> parcalar,double km,double fallback)
        {
            if (parcalar==null || parcalar.Count==0) return fallback;
            var p=parcalar.FirstOrDefault(x=>km>=x.BaslangicKm-1e-8 && km<=x.BitisKm+1e-8);
            if (p!=null) return p.Kot;
            return parcalar.OrderBy(x=>Math.Min(Math.Abs(km-x.BaslangicKm),Math.Abs(km-x.BitisKm))).First().Kot;
        }

        private static void OrnekleriProfilSonucuylaGuncelle(DuvarTasarimSonucu sonuc)
        {
            foreach(DuvarTasarimOrnegi o in sonuc.Ornekler)
            {
                // A sample on a shared ANO boundary takes the first matching ANO in list order.
                var ano=sonuc.Anolar.FirstOrDefault(x=>o.Km>=x.BaslangicKm-1e-8 && o.Km<=x.BitisKm+1e-8);
                o.PerdeUstKotu=ProfilKotu(sonuc.PerdeUstParcalari,o.Km,ano==null?o.PerdeUstKotu:ano.PerdeUstKotu);
                o.TemelUstKotu=ProfilKotu(sonuc.TemelUstParcalari,o.Km,o.GerekliTemelUstKotu);
                // The height is the gap between the profiled perde and temel tops at this Km,
                // clamped at zero.
                o.DuvarYuksekligi=Math.Max(0,o.PerdeUstKotu-o.TemelUstKotu);
                o.TipAdi=ano==null?"":ano.TipAdi;
            }
        }
    }
}
