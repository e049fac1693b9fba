/*
 * Checks the cross-section rule language and the cut/fill resolver. Run parses a rule into a node
 * tree and executes it with every operation replaced by a step that only reports "ok", so the
 * returned log holds just the step paths and the branch decisions. The resolver test compares the
 * two ends of an operation profile with a reference profile.
 */
using System.Collections.Generic;
using System.Linq;
using _valmeTia.KesitDuzenleme.Geometry;
using _valmeTia.KesitDuzenleme.Rules;
using Xunit;

namespace valmeTia.Tests
{
    public class KesitKuralTests
    {
        private static List<KesitKuralAdimSonucu> Run(string rule, KesitKosulBaglami ctx)
        {
            KesitKuralNode root = new KesitKuralParser().Parse(rule);
            // The operation callback never touches geometry, so each step result depends only on
            // the parse and on the condition context.
            return new KesitKuralCalistirici().Execute(root, new KesitKuralCalismaBaglami
            {
                KosulBaglami = ctx,
                IslemCalistir = op => new KesitKuralAdimSonucu { Mesaj = "ok" }
            });
        }

        [Fact]
        public void RuleBranchesOnCutFillAndStation()
        {
            var cut = new KesitKosulBaglami { IsCut = true, Station = 1300 };
            // The semicolon splits the rule into two steps, paths 1.1 and 1.2. With CUT true and
            // station 1300 past 1+250 (1250), the FOR takes its first branch, which is logged as
            // 1.2.T.
            var log = Run("-2%@O8; FOR(CUT AND KM>1+250, -3/2@UT*, -D@DZ1)", cut);
            Assert.Equal(new[] { "1.1", "1.2", "1.2.T" }, log.Select(x => x.Yol));
            Assert.Equal("FOR = TRUE", log[1].Mesaj);

            var fill = new KesitKosulBaglami { IsFill = true, Station = 1300 };
            // With only IsFill set, CUT is false and the last entry is the other branch, 1.2.F.
            Assert.Equal("1.2.F", Run("-2%@O8; FOR(CUT AND KM>1+250, -3/2@UT*, -D@DZ1)", fill).Last().Yol);
            // Every shipped template parses.
            Assert.All(KesitKuralSablonlari.VarsayilanlariGetir(), t => { Run(t.Sol, cut); Run(t.Sag, cut); });
            // A FOR that is missing its closing parenthesis must fail the parse instead of
            // returning a partial tree.
            Assert.Throws<KesitKuralParseException>(() => new KesitKuralParser().Parse("FOR(CUT, -2%@O8"));
        }

        [Fact]
        public void EndpointAboveReferenceIsCutBelowIsFill()
        {
            var reference = new KesitProfilModeli();
            reference.Noktalar.Add(new KesitNoktasi(-10, 100));
            reference.Noktalar.Add(new KesitNoktasi(10, 102));
            var op = new KesitProfilModeli();
            op.Noktalar.Add(new KesitNoktasi(-5, 99));
            op.Noktalar.Add(new KesitNoktasi(5, 102));
            // The reference line rises 0.1 per metre of offset: 100.5 at offset -5 and 101.5 at
            // offset 5.
            var resolver = new KesitDurumCozucu();
            // Right end (5, 102) against the reference's 101.5 at offset 5: above, so cut.
            Assert.Equal(KesitDurumu.Yarma, resolver.ResolveAtEndpoint(op, reference, _valmeTia.KesitDuzenleme.Domain.KesitTaraf.Sag, 0.01));
            // The left end (-5, 99) lies below the reference's 100.5, so it is fill.
            Assert.Equal(KesitDurumu.Dolgu, resolver.ResolveAtEndpoint(op, reference, _valmeTia.KesitDuzenleme.Domain.KesitTaraf.Sol, 0.01));
            // Offset 50 lies outside the reference's -10 to 10 span, so the right end can no
            // longer be resolved.
            op.Noktalar[1].Offset = 50;
            Assert.Equal(KesitDurumu.Bilinmiyor, resolver.ResolveAtEndpoint(op, reference, _valmeTia.KesitDuzenleme.Domain.KesitTaraf.Sag, 0.01));
        }
    }
}
