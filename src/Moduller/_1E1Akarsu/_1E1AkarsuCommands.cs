/*
 * Registers the AutoCAD commands for the _1E1Akarsu workflow and keeps a single modeless
 * _1E1AkarsuAnaliziForm open across them. The commands cover picking a TIN surface and an
 * Alignment, the section preview, re-cutting one section, drawing output, storing and loading the
 * project in the drawing, the hydraulic run, and the profile and flood outputs. Each command takes
 * the active document, fetches the shared state object for its Database through
 * _1E1AkarsuOturum.Getir, calls a service, and reports the result as a status line on the form.
 * Exceptions are caught per command, echoed to the command line and shown on the form. The form
 * helpers swallow their own errors.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia.Moduller._1E1Akarsu
{
    /// <summary>
    /// Holds the AutoCAD command entry points. Form access goes through the static _form field, so
    /// every command-class instance AutoCAD creates reaches the same window.
    /// </summary>
    public sealed class _1E1AkarsuCommands
    {
        /// <summary>
        /// Modal means the command cannot run transparently inside another command. It either opens
        /// the form or brings the existing one forward.
        /// </summary>
        [CommandMethod("1E1_AKARSU", CommandFlags.Modal)]
        public void AkarsuFormunuAc()
        {
            // IsDisposed is checked as well as null, so a form that was disposed without raising
            // FormClosed is still replaced rather than reused.
            if (_form == null || _form.IsDisposed)
            {
                _form = new UI._1E1AkarsuAnaliziForm();
                // Clearing the static field on close makes the next 1E1_AKARSU call build a fresh
                // form instead of touching the closed one.
                _form.FormClosed += (s, e) => _form = null;
                // Opening it modeless lets the user keep working in the drawing while the form
                // stays open.
                AcadApp.ShowModelessDialog(_form);
            }
            else
            {
                // For an already open form, its contents are refreshed from the current state
                // before it is raised and focused.
                _form.Yenile();
                _form.BringToFront();
                _form.Activate();
            }
        }

        /// <summary>
        /// NoHistory keeps this command out of the command history. The form is notified in
        /// finally, so it runs on success, on cancel and after an error.
        /// </summary>
        [CommandMethod("1E1_AKARSU_YUZEYSEC", CommandFlags.NoHistory)]
        public void YuzeySec()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                // The try has no catch because YuzeySecKomutBaglaminda handles its own exceptions;
                // the finally only guarantees the form callback.
                YuzeySecKomutBaglaminda(doc);
            }
            finally
            {
                FormSecimSonrasiGoster();
            }
        }

        [CommandMethod("1E1_AKARSU_EKSENSEC", CommandFlags.NoHistory)]
        public void EksenSec()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                EksenSecKomutBaglaminda(doc);
            }
            finally
            {
                FormSecimSonrasiGoster();
            }
        }

        /// <summary>
        /// Internal and static so it can be called with a Document directly, outside the command
        /// wrapper. A null doc returns without touching the form.
        /// </summary>
        internal static void YuzeySecKomutBaglaminda(Document doc)
        {
            if (doc == null) return;
            try
            {
                var ed = doc.Editor;
                var opts = new PromptEntityOptions("\nAkarsu projesinde kullanılacak TIN yüzeyini seçin: ");
                opts.SetRejectMessage("\nSeçilen nesne bir Civil 3D TIN Surface değil.");
                // SetRejectMessage must be called before AddAllowedClass, or the AutoCAD API
                // throws. Passing true for exact match accepts only TinSurface itself, not derived
                // classes.
                opts.AddAllowedClass(typeof(TinSurface), true);
                var res = ed.GetEntity(opts);
                if (res.Status != PromptStatus.OK)
                {
                    FormDurum("Yüzey seçimi iptal edildi.");
                    return;
                }

                // The state is fetched only after a successful pick, so a cancelled prompt leaves
                // it untouched.
                var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                // An open-close transaction is enough here because the surface is only read, to
                // take its Name.
                using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var surface = tr.GetObject(res.ObjectId, OpenMode.ForRead) as TinSurface;
                    if (surface == null)
                    {
                        FormDurum("Seçilen nesne TIN Surface değil.");
                        // Returning inside the using disposes the transaction without Commit,
                        // which aborts it. The state has not been changed at this point.
                        return;
                    }

                    // The surface id and name are written before the follow-up calls, so
                    // AktifReach, the dependency manager and CalismaDurumundanProjeye all see the
                    // new surface.
                    state.YuzeyId = res.ObjectId;
                    state.YuzeyAdi = surface.Name;

                    // The order is: resolve the active reach, invalidate the preview, pass
                    // reach.Id to SurfaceDegisti, then call CalismaDurumundanProjeye.
                    var reach = Services._1E1AkarsuProjeEslemeService.AktifReach(state);
                    state.OnizlemeyiGecersizKil();
                    Application._1E1AkarsuBagimlilikYoneticisi.SurfaceDegisti(state.Proje, reach.Id);
                    Services._1E1AkarsuProjeEslemeService.CalismaDurumundanProjeye(state);

                    tr.Commit();
                }

                FormDurum("Arazi yüzeyi seçildi: " + state.YuzeyAdi);
            }
            catch (System.Exception ex)
            {
                // Writing to the editor is wrapped on its own, so a failure there still lets the
                // status text reach the form.
                try { doc.Editor.WriteMessage("\n[Akarsu] Yüzey seçimi: " + ex.Message); } catch { }
                FormDurum("Yüzey seçim hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Same flow as YuzeySecKomutBaglaminda, but for an Alignment. It also clears the stored
        /// flow-direction choices.
        /// </summary>
        internal static void EksenSecKomutBaglaminda(Document doc)
        {
            if (doc == null) return;
            try
            {
                var ed = doc.Editor;
                var opts = new PromptEntityOptions("\nAkarsu ekseni olarak kullanılacak Alignment'ı seçin: ");
                opts.SetRejectMessage("\nSeçilen nesne bir Civil 3D Alignment değil.");
                opts.AddAllowedClass(typeof(Alignment), true);
                var res = ed.GetEntity(opts);
                if (res.Status != PromptStatus.OK)
                {
                    FormDurum("Akarsu ekseni seçimi iptal edildi.");
                    return;
                }

                var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var alignment = tr.GetObject(res.ObjectId, OpenMode.ForRead) as Alignment;
                    if (alignment == null)
                    {
                        FormDurum("Seçilen nesne Alignment değil.");
                        return;
                    }
                    state.EksenId = res.ObjectId;
                    state.EksenAdi = alignment.Name;
                    // Yeni eksen seçilince kullanıcı akış onayı sıfırlanır.
                    state.AkisKullaniciTarafindanBelirlendi = false;
                    // Together with the flag above, this drops both the confirmation and the
                    // reversed-direction choice. The description text says the direction will be
                    // estimated from surface elevations in the preview.
                    state.AkisEkseneGoreTers = false;
                    state.AkisYonAciklamasi = "Önizlemede yüzey kotlarından tahmin edilecek";
                    var reach = Services._1E1AkarsuProjeEslemeService.AktifReach(state);
                    state.OnizlemeyiGecersizKil();
                    // A new alignment is reported through GeometriDegisti with a reason text, not
                    // through SurfaceDegisti as in the surface pick.
                    Application._1E1AkarsuBagimlilikYoneticisi.GeometriDegisti(state.Proje, reach.Id, "Aktif Reach Alignment değişti.");
                    Services._1E1AkarsuProjeEslemeService.CalismaDurumundanProjeye(state);

                    tr.Commit();
                }

                FormDurum("Akarsu ekseni seçildi: " + state.EksenAdi);
            }
            catch (System.Exception ex)
            {
                try { doc.Editor.WriteMessage("\n[Akarsu] Eksen seçimi: " + ex.Message); } catch { }
                FormDurum("Akarsu ekseni seçim hatası: " + ex.Message);
            }
        }

        [CommandMethod("1E1_AKARSU_ONIZLE", CommandFlags.NoHistory)]
        public void Onizle()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                // The whole OnizlemeKesitleri list is replaced by the new analysis result. It is
                // not merged with the old one.
                state.OnizlemeKesitleri = Services._1E1AkarsuGeometriService.AnalizEt(doc.Database, state);
                // After a fresh preview, ModelGuncel is marked false.
                state.ModelGuncel = false;
                var reach = Services._1E1AkarsuProjeEslemeService.AktifReach(state);
                Application._1E1AkarsuBagimlilikYoneticisi.GeometriHesaplandi(state.Proje, reach.Id);
                int ok = 0;
                // Counts the sections flagged Gecerli. For example, 12 sections with 9 valid gives
                // "12 kesit, 9 geçerli".
                foreach (var k in state.OnizlemeKesitleri) if (k.Gecerli) ok++;
                FormDurum(string.Format("Analiz tamamlandı: {0} kesit, {1} geçerli.", state.OnizlemeKesitleri.Count, ok));
            }
            catch (System.Exception ex) { doc.Editor.WriteMessage("\n[Akarsu] " + ex.Message); FormDurum("Analiz hatası: " + ex.Message); }
            // Runs after both success and the catch, so the form always shows the latest state.
            FormYenile();
        }

        /// <summary>
        /// Works on a request stored in the state beforehand: a section id, a new Civil station and
        /// a flag for keeping manual overrides.
        /// </summary>
        [CommandMethod("1E1_AKARSU_KESIT_YENIDEN_KES", CommandFlags.NoHistory)]
        public void TekKesitYenidenKes()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                // Guid.Empty or a NaN station means no request is waiting. The throw sends that
                // case to the catch as a status message.
                if (state.BekleyenYenidenKesKesitId == Guid.Empty || double.IsNaN(state.BekleyenYenidenKesKm))
                    throw new InvalidOperationException("Bekleyen tek kesit yeniden kesme isteği bulunamadı.");
                var kesitId = state.BekleyenYenidenKesKesitId;
                var yeniCivil = state.BekleyenYenidenKesKm;
                // The flag decides both how TekKesitYenidenKes cuts the section and which reason
                // text goes to GeometriDegisti.
                var manuelKoru = state.BekleyenYenidenKesManuelleriKoru;
                var kesit = Services._1E1AkarsuGeometriService.TekKesitYenidenKes(doc.Database, state, kesitId, yeniCivil, manuelKoru);
                var reach = Services._1E1AkarsuProjeEslemeService.AktifReach(state);
                Application._1E1AkarsuBagimlilikYoneticisi.GeometriDegisti(state.Proje, reach.Id,
                    manuelKoru ? "Seçili kesit yeniden kesildi; manuel override değerleri korundu." : "Seçili kesit tam yeniden analiz edildi.");
                // The status shows the section's Civil station with three decimals and its
                // RiverStation with up to three. For example, 1250.5 becomes "1250.500" and
                // "1250.5".
                FormDurum("Kesit yeniden kesildi: Civil " + kesit.Km.ToString("0.000") + " | RS " + kesit.RiverStation.ToString("0.###"));
            }
            catch (System.Exception ex)
            {
                try { doc.Editor.WriteMessage("\n[Akarsu] Tek kesit yeniden kesme: " + ex.Message); } catch { }
                FormDurum("Tek kesit yeniden kesme hatası: " + ex.Message);
            }
            finally
            {
                // The request is cleared whether the re-cut succeeded or failed, so it runs at
                // most once. The keep-manuals flag goes back to its true default.
                try
                {
                    var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                    state.BekleyenYenidenKesKesitId = Guid.Empty;
                    state.BekleyenYenidenKesKm = double.NaN;
                    state.BekleyenYenidenKesManuelleriKoru = true;
                }
                catch { }
            }
            FormYenile();
        }

        [CommandMethod("1E1_AKARSU_OLUSTUR", CommandFlags.NoHistory)]
        public void Olustur()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                // The message returned by the drawing service is placed at the front of the status
                // line.
                string msg = Services._1E1AkarsuCizimService.Olustur(doc.Database, state);
                FormDurum("Oluşturuldu: " + msg + " | Sample Lines + seçili yüzey kesit kaynağı + talveg/kıyı 3D polylineleri.");
            }
            catch (System.Exception ex) { doc.Editor.WriteMessage("\n[Akarsu] " + ex.Message); FormDurum("Üretim hatası: " + ex.Message); }
            FormYenile();
        }

        /// <summary>
        /// Errors from the storage service are caught and shown; FormYenile runs in both cases.
        /// </summary>
        [CommandMethod("1E1_AKARSU_KAYDET", CommandFlags.NoHistory)]
        public void Kaydet()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                Services._1E1AkarsuDepolamaService.Kaydet(doc.Database, state);
                FormDurum("Akarsu proje ayarları DWG içine kaydedildi.");
            }
            catch (System.Exception ex) { doc.Editor.WriteMessage("\n[Akarsu] " + ex.Message); FormDurum("Kayıt hatası: " + ex.Message); }
            FormYenile();
        }

        [CommandMethod("1E1_AKARSU_YUKLE", CommandFlags.NoHistory)]
        public void Yukle()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                bool ok = Services._1E1AkarsuDepolamaService.Yukle(doc.Database, state);
                // A false result means nothing stored was found. After a successful load, the user
                // is told to rerun the preview; this command does not rebuild it.
                FormDurum(ok ? "Akarsu proje ayarları DWG içinden yüklendi. Önizlemeyi yeniden çalıştırın." : "Bu DWG içinde kayıtlı Akarsu Projesi bulunamadı.");
            }
            catch (System.Exception ex) { doc.Editor.WriteMessage("\n[Akarsu] " + ex.Message); FormDurum("Yükleme hatası: " + ex.Message); }
            FormYenile();
        }

        /// <summary>
        /// Uses YedektenYukle instead of Yukle. Its own catch protects the editor write just as the
        /// selection commands do.
        /// </summary>
        [CommandMethod("1E1_AKARSU_YEDEKTEN_YUKLE", CommandFlags.NoHistory)]
        public void YedektenYukle()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                bool ok = Services._1E1AkarsuDepolamaService.YedektenYukle(doc.Database, state);
                FormDurum(ok
                    ? "Akarsu projesi BACKUP_01 kaydından yüklendi. Önizlemeyi yeniden çalıştırın."
                    : "DWG içinde kullanılabilir Akarsu yedek kaydı bulunamadı.");
            }
            catch (System.Exception ex)
            {
                try { doc.Editor.WriteMessage("\n[Akarsu] Yedekten yükleme: " + ex.Message); } catch { }
                FormDurum("Yedekten yükleme hatası: " + ex.Message);
            }
            FormYenile();
        }

        [CommandMethod("1E1_AKARSU_HESAPLA", CommandFlags.NoHistory)]
        public void HidrolikHesapla()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                // GarantiyeAl is called before state.Proje is read, here and in the two output
                // commands.
                Services._1E1AkarsuProjeEslemeService.GarantiyeAl(state);
                // Only the first analysis plan is used. An empty plan list throws here and is
                // reported through the catch.
                var plan = state.Proje.AnalizPlanlari[0];
                var sonuc = Services._1E1AkarsuHidrolikCalistirmaService.Hesapla(state, plan.SenaryoId);
                // A result that did not succeed is not an exception. Its Mesaj is shown with a
                // failure prefix instead.
                FormDurum(sonuc.Basarili ? "Hidrolik analiz: " + sonuc.Mesaj : "Hidrolik analiz başarısız: " + sonuc.Mesaj);
            }
            catch (System.Exception ex)
            {
                try { doc.Editor.WriteMessage("\n[Akarsu] Hidrolik analiz: " + ex.Message); } catch { }
                FormDurum("Hidrolik analiz hatası: " + ex.Message);
            }
            FormYenile();
        }

        [CommandMethod("1E1_AKARSU_PROFILE_OLUSTUR", CommandFlags.NoHistory)]
        public void ProfilOlustur()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                Services._1E1AkarsuProjeEslemeService.GarantiyeAl(state);
                var reach = Services._1E1AkarsuProjeEslemeService.AktifReach(state);
                // Only successful result sets for the active reach are kept. Results for other
                // reaches, or failed runs, are ignored.
                var sonuclar = state.Proje.SonucSetleri.Where(x => x.ReachId == reach.Id && x.Basarili).ToList();
                // Returning here skips the point prompt. The form still gets a status message
                // asking for a hydraulic run first.
                if (sonuclar.Count == 0)
                {
                    FormDurum("Profil için önce en az bir hidrolik senaryo hesaplayın.");
                    return;
                }
                var opts = new PromptPointOptions("\n1E1 Akarsu profil görünümü için yerleştirme noktasını seçin: ");
                var pr = doc.Editor.GetPoint(opts);
                if (pr.Status != PromptStatus.OK)
                {
                    FormDurum("Profil görünümü oluşturma iptal edildi.");
                    return;
                }
                // The status line reports the number of ids the profile service returns.
                var ids = Civil3D._1E1AkarsuProfilCiktiService.Olustur(doc.Database, state, sonuclar, pr.Value);
                FormDurum(ids.Count + " WSE profili ve Profile View oluşturuldu.");
            }
            catch (System.Exception ex)
            {
                try { doc.Editor.WriteMessage("\n[Akarsu] Profil çıktısı: " + ex.Message); } catch { }
                FormDurum("Profil çıktısı hatası: " + ex.Message);
            }
            FormYenile();
        }

        [CommandMethod("1E1_AKARSU_FLOOD_OLUSTUR", CommandFlags.NoHistory)]
        public void FloodOlustur()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                var state = Runtime._1E1AkarsuOturum.Getir(doc.Database);
                Services._1E1AkarsuProjeEslemeService.GarantiyeAl(state);
                var reach = Services._1E1AkarsuProjeEslemeService.AktifReach(state);
                // The first plan decides which SenaryoId is used; with no plan, the command
                // throws.
                var plan = state.Proje.AnalizPlanlari.FirstOrDefault();
                if (plan == null) throw new InvalidOperationException("Analiz planı bulunamadı.");
                // LastOrDefault picks the last matching successful result in the list. With two
                // successful runs of the same scenario, the later one wins.
                var sonuc = state.Proje.SonucSetleri
                    .Where(x => x.ReachId == reach.Id && x.SenaryoId == plan.SenaryoId && x.Basarili)
                    .LastOrDefault();
                if (sonuc == null) throw new InvalidOperationException("Seçili senaryo için önce hidrolik analiz hesaplayın.");
                var result = Civil3D._1E1AkarsuFloodMapService.Olustur(doc.Database, state, sonuc);
                // With no warnings the suffix is empty; with 3 warnings it becomes " | 3 sınır
                // uyarısı".
                string uyari = result.Uyarilar.Count == 0 ? "" : " | " + result.Uyarilar.Count + " sınır uyarısı";
                FormDurum("Oluşturuldu: " + result.WseSurfaceAdi + " + " + result.DepthSurfaceAdi + " + " + result.FloodBoundaryLayer + uyari);
            }
            catch (System.Exception ex)
            {
                try { doc.Editor.WriteMessage("\n[Akarsu] Taşkın çıktısı: " + ex.Message); } catch { }
                FormDurum("Taşkın çıktısı hatası: " + ex.Message);
            }
            FormYenile();
        }

        /// <summary>
        /// Forwards to the form only while one is open. Exceptions are swallowed, so a form failure
        /// never escapes a command's finally block.
        /// </summary>
        internal static void FormSecimSonrasiGoster()
        {
            try { _form?.SecimSonrasiGoster(); }
            catch { }
        }

        /// <summary>
        /// Same guard as FormSecimSonrasiGoster. With no form open, the call does nothing.
        /// </summary>
        internal static void FormYenile()
        {
            try { _form?.Yenile(); }
            catch { }
        }

        /// <summary>
        /// Status text is dropped silently when no form is open or when writing it throws.
        /// </summary>
        internal static void FormDurum(string metin)
        {
            try { _form?.DurumYaz(metin); }
            catch { }
        }

        /// <summary>
        /// Static, so one form is shared by all command invocations. It is set when the form is
        /// created and cleared by the FormClosed handler.
        /// </summary>
        private static UI._1E1AkarsuAnaliziForm _form;
    }
}
