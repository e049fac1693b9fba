/*
 * Builds the program's interface text in Turkish or English and chooses the language from a
 * one-line settings file. getSettings reads that file, or creates it holding TR, and stores the
 * choice in the public language field. loadLanguage then calls setWords, which appends the chosen
 * language's strings to the section lists L1 to L21, and gathers L1 to L30 in order into one list
 * of lists. A text is located by its section's position in that outer list and its own index
 * inside the section, so the Turkish and English blocks pair up purely by position. language has
 * to be set, through getSettings or directly, before loadLanguage runs, otherwise the Turkish text
 * is produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace _valmeTia
{
    /// <summary>
    /// Keeps one language's text tables as instance state: the language code, thirty section lists
    /// and the outer list that gathers them. No member is static, so a new instance starts with
    /// empty lists and an empty code, and holds text only after setWords has run, normally through
    /// loadLanguage.
    /// </summary>
    internal class Dil
    {
        /// <summary>
        /// Picks TR or ENG from the settings file, stores it in language and returns the same
        /// value. TR is assigned before the try block, so every failure path and every unusable
        /// file content returns TR. Example: a file whose text is "\r\n\r\neng  \r\n" loses its
        /// blank lines in the split, trims and upper-cases to ENG, and returns ENG; a missing file
        /// is created with TR and returns TR.
        /// </summary>
        public string getSettings()
        {
            // Varsayılan dil atanıyor.
            language = "TR";

            // One catch covers the path lookup, the file creation and the read, so a missing
            // folder, a locked file or an access error all end at the final return with language
            // still set to TR.
            try
            {
                // Ayar dosyası yolunu al
                string settingsFilePath = SettingsPath.GetSettingsFilePath();

                // Dosya yoksa oluştur ve TR yaz
                if (!File.Exists(settingsFilePath))
                {
                    // Encoding.UTF8 writes a byte order mark before "TR" and adds no line break;
                    // the read below decodes with the same encoding, which skips that mark, so on
                    // the next run the first line compares equal to TR.
                    File.WriteAllText(settingsFilePath, "TR", Encoding.UTF8);
                    // A newly created file holds only TR, so reading it back could not change the
                    // answer; returning here avoids a second file access.
                    return language; // Dosya yeni oluşturulduğunda TR dönülüyor.
                }

                // Satırları boş olmayacak şekilde oku
                string firstLine = File.ReadAllText(settingsFilePath, Encoding.UTF8)
                                       .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                       .FirstOrDefault();

                // Splitting on both CR and LF with RemoveEmptyEntries drops blank lines, so the
                // first non-empty line is used, and FirstOrDefault yields null for an empty file.
                // A line made only of spaces is not an empty entry, so it is still picked first: a
                // file of "  \nENG" fails this test and stays TR.
                if (!string.IsNullOrWhiteSpace(firstLine))
                {
                    // Trim removes surrounding whitespace and invariant upper-casing makes "eng",
                    // "Eng" and " ENG " all become ENG, with a result that does not depend on the
                    // current culture's casing rules.
                    firstLine = firstLine.Trim().ToUpperInvariant(); // Büyük harfe çevrilerek karşılaştırılıyor
                    // Only the two exact codes are accepted; a value such as ENGLISH or DE leaves
                    // TR in place and the file is not rewritten, so the same value is read again
                    // on every call.
                    if (firstLine == "TR" || firstLine == "ENG")
                        language = firstLine;
                }
            }
            catch
            {
                // Okuma/oluşturma hatasında varsayılan kalsın
            }

            // Returns the field itself, so after this method the return value and language agree.
            return language;
        }



        /// <summary>
        /// Dosyanın ilk satırını okur ve sadece "TR" veya "ENG" yerel değere ayarlar.
        /// Okuma veya biçim hatalarında ENG'ye çekilmez; varsayılan TR kalır ve TR döner.
        /// </summary>




        private string ReadLang(string path)
        {
            // Stricter than getSettings: no trimming, a case-sensitive match, no file creation,
            // and the path comes from the caller. Any failure, including a missing or unreadable
            // file, goes to the catch and sets TR, so language ends as TR or ENG on every path.
            try
            {
                string content = System.IO.File.ReadAllText(path);
                // Split with StringSplitOptions.None returns at least one element, so index 0
                // exists even for an empty file, where it is the empty string and maps to TR. The
                // separator is the platform newline; on Windows that is CR LF, so a file using
                // only LF, such as "ENG\nX", gives "ENG\nX" as its first element and maps to TR.
                string firstLine = content.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0];
                // Exact comparison: "eng" or "ENG " with a trailing space both become TR; only the
                // literal ENG selects English.
                language = (firstLine == "ENG") ? "ENG" : "TR";
            }
            catch
            {
                // dosya yoksa veya okunamazsa varsayılan TR tut
                language = "TR";
            }

            return language;
        }




        /// <summary>
        /// Outer list returned by loadLanguage. It receives L1 to L30 in order, so its index i
        /// holds section L(i+1); despite its name it carries whichever language setWords filled in.
        /// </summary>
        List<List<string>> TR = new List<List<string>>();
        List<List<string>> ENG = new List<List<string>>();
        /// <summary>
        /// Each L list is one section of interface text. An entry has no key, only its index inside
        /// its list, and the Turkish and English blocks in setWords pair entries by that index.
        /// </summary>
        List<string> L1 = new List<string>();
        List<string> L2 = new List<string>();
        List<string> L3 = new List<string>();
        List<string> L4 = new List<string>();
        List<string> L5 = new List<string>();
        List<string> L6 = new List<string>();
        List<string> L7 = new List<string>();
        List<string> L8 = new List<string>();
        List<string> L9 = new List<string>();
        List<string> L10 = new List<string>();
        List<string> L11 = new List<string>();
        List<string> L12 = new List<string>();
        List<string> L13 = new List<string>();
        List<string> L14 = new List<string>();
        List<string> L15 = new List<string>();
        List<string> L16 = new List<string>();
        List<string> L17 = new List<string>();
        List<string> L18 = new List<string>();
        List<string> L19 = new List<string>();
        List<string> L20 = new List<string>();
        List<string> L21 = new List<string>();

        /// <summary>
        /// setWords adds no strings to L22 through L30, yet loadLanguage still adds them to the
        /// outer list, so outer indexes 21 to 29 hold empty lists.
        /// </summary>
        List<string> L22 = new List<string>();
        List<string> L23 = new List<string>();
        List<string> L24 = new List<string>();
        List<string> L25 = new List<string>();
        List<string> L26 = new List<string>();
        List<string> L27 = new List<string>();
        List<string> L28 = new List<string>();
        List<string> L29 = new List<string>();
        List<string> L30 = new List<string>();


        /*

            1- Ana FORM:

            2- Yüzey_Analizi


        */

        public List<List<string>> loadLanguage()
        {

            // setWords is where language takes effect: it normalizes the code and appends the
            // matching strings. If language was never set, its initial empty value is turned into
            // TR inside setWords.
            bool drm = setWords();

            // setWords returns true on every path, so the gathering below runs on each call.
            if (drm == true)
            {

                // The order of these calls fixes the outer indexes: L1 becomes [0], L2 becomes [1]
                // and L30 becomes [29], so moving one line shifts every section after it. The
                // lists are added by reference, so the outer list and the fields share the same
                // List objects.
                TR.Add(L1);
                TR.Add(L2);
                TR.Add(L3);
                TR.Add(L4);
                TR.Add(L5);
                TR.Add(L6);
                TR.Add(L7);
                TR.Add(L8);
                TR.Add(L9);
                TR.Add(L10);
                TR.Add(L11);
                TR.Add(L12);
                TR.Add(L13);
                TR.Add(L14);
                TR.Add(L15);
                TR.Add(L16);
                TR.Add(L17);
                TR.Add(L18);
                TR.Add(L19);
                TR.Add(L20);
                TR.Add(L21);
                TR.Add(L22);
                TR.Add(L23);
                TR.Add(L24);
                TR.Add(L25);
                TR.Add(L26);
                TR.Add(L27);
                TR.Add(L28);
                TR.Add(L29);
                TR.Add(L30);
            }

            // Returns the TR field itself, not a copy. Nothing clears the lists, so a second call
            // on the same instance appends another full set of strings to L1 through L21 and
            // thirty more entries to TR, giving an outer list of 60 sections.
            return TR;
        }

        /// <summary>
        /// Language code read by setWords. getSettings and ReadLang leave it as TR or ENG; it
        /// starts empty and is public, so callers can also set it directly before loadLanguage.
        /// </summary>
        public string language = "";

        /// <summary>
        /// Appends the chosen language's strings to L1 through L21 without clearing them first,
        /// then returns true. Exactly one of the two blocks runs, because the code is forced to TR
        /// or ENG before the branch.
        /// </summary>
        public bool setWords()
        {

            // Bellekteki dili önce doğrula (dosya gitse bile programı kırma)
            if (string.IsNullOrEmpty(language) || (language != "TR" && language != "ENG"))
            {
                // Any value other than the exact codes, including null, empty or lower-case "eng",
                // becomes TR here. Unlike getSettings, this check neither trims nor upper-cases,
                // so "eng" assigned directly to the field gives Turkish text.
                language = "TR";
            }



            // From here each section receives its strings in a fixed order. Because entries are
            // identified only by position, inserting or removing one shifts every later index in
            // that list, and the same change has to be made at the same position in the ENG block
            // to keep each Turkish entry paired with its English one.
            if (language == "TR")
            {








                //L1 Ana FORM
                L1.Add("Ana Form");
                // Indexes are zero-based: "Ana Form" above is L1[0] and this entry is L1[1]. In
                // Windows Forms controls with mnemonics enabled, the doubled ampersand is
                // displayed as a single &.
                L1.Add("Yüzey Analizi && Kübaj");
                L1.Add("Güzergah Oluşturma Editörü");
                L1.Add("Dever Editörü");
                L1.Add("Profil Oluşturma Editörü");
                L1.Add("Nokta Editörü");
                L1.Add("Altyapı Araçları");
                L1.Add("Kesit Editörü");
                L1.Add("Tünel Kontrolü");
                L1.Add("Hesaplar");
                L1.Add("Koridor Araçları");
                // L1[11], the last main-form entry; it pairs with the LICENSE STORE line at the
                // same index in the ENG block.
                L1.Add("------------- LİSANS MAĞAZASI -------------");

                //L2 Yüzeyanalizi
                L2.Add("Yüzey Analiz");
                // Surface analysis and volume texts; "Yüzey Analiz" above is L2[0]. Index example:
                // "Hata" further down is L2[32] and pairs with "Error" at L2[32] in the ENG block,
                // and the four-region message right after it is L2[33] in both.
                L2.Add("Yüzey Analizi Oluşturmak İçin 2 Yüzeyi ÇiftTıkla Seçiniz:");
                L2.Add("Analiz Yüzey Adı:");
                L2.Add("Yüzey Analizi -");
                L2.Add("İşlem Öncesi Yüzey");
                L2.Add("İşlem Sonrası Yüzey");
                L2.Add("Sırlama Değiştir");
                L2.Add("Seçilenlerden Analiz/Kübaj Yüzeyi Oluştur");
                L2.Add("2 Rengin Sıfırlanarak Geçişi");
                L2.Add("Tek Renk Geçişi Kullanılsın");
                L2.Add("2 Rengin Direkt Geçişi");
                L2.Add("Min. Fark");
                L2.Add("En Üst Bölge Rengi");
                L2.Add("Max. Fark");
                L2.Add("En Alt Bölge Rengi");
                L2.Add("Renk Geçişi Ayarları");
                L2.Add("Bölge Sayısına Göre:");
                L2.Add("Fark Aralığına Göre:");
                L2.Add("Min. Aralık Miktarı:");
                L2.Add("Kırmızı Tonuna Uygula");
                L2.Add("Yeşil Tonuna Uygula");
                L2.Add("Mavi Tonuna Uygula");
                L2.Add("Tabloya Aktar");
                // L2[23]; pairs with APPLY COLORING at the same index in the English block.
                L2.Add("RENKLENDİRMEYİ UYGULA");
                L2.Add("Renklendirme İçin Önce Listeden Analiz Yüzeyini Çift Tıkla Seçmelisiniz!");
                L2.Add("Kazı");
                L2.Add("Dolgu");
                L2.Add("Kübaj Bilgileri:");
                L2.Add("Kazı Hacmi:");
                L2.Add("Dolgu Hacmi:");
                L2.Add("Net:");
                L2.Add("Sonuçları Ekrana Yazdırmak İçin TIKLAX");
                L2.Add("Hata");
                L2.Add("Sıfırdan renk geçişinde en az 4 bölge oluşmalı");
                L2.Add("Kolon ayarları sadece okunabilir olduğundan işlem başarısız oldu.");
                L2.Add("Yapıştırılan veri hücre için hatalı formattadır.");
                L2.Add("Kübajın Yazdırılacağı Konuma Tıkla: ");
                L2.Add("Hacim:");
                L2.Add("Alt Değer");
                L2.Add("Üst Değer:");
                L2.Add("Renk Değeri:");
                L2.Add("Görünüm");
                //L3 Güzergah Editörü
                L3.Add("Güzergah Editörü");
                // Alignment editor texts, starting at L3[0] above. Entries from L3[18] on, such as
                // "bir Yay", are sentence tails with no subject; the English entry at L3[18] is
                // "is an Arc", so in both languages the subject stays outside the string.
                L3.Add("Mevcut Güzergahlar");
                L3.Add("Polyline Objesinden Güzergah");
                L3.Add("Filtre Uygula");
                L3.Add("Some Noktaları");
                L3.Add("Güzergahın Adı:");
                // L3[6]; the trailing hyphen is part of the stored text, and the English entry at
                // the same index keeps it too.
                L3.Add("Güzergah-");
                L3.Add("Güzergah Tipi:");
                L3.Add("Normal Tip");
                L3.Add("DemirYolu Tipi");
                L3.Add("Güzergah Stili:");
                L3.Add("Güzergah Etiket Seti:");
                L3.Add("Değişikliği UYGULA");
                L3.Add("YENİ GÜZERGAH OLUŞTUR");
                L3.Add("Aliyivman:");
                L3.Add("Kurp");
                L3.Add("Geçiş Eğrisi");
                L3.Add("Eleman");
                L3.Add("bir Yay");
                L3.Add("bir SC, Uzunluk:");
                L3.Add("bir CS, Uzunluk:");
                L3.Add("bir Geçiş Eğrisi, Uzunluk:");
                L3.Add("bir SCS, Uzunluk:");
                L3.Add("bir Çizgi, Uzunluk:");
                L3.Add("bir SS, Uzunluk");
                L3.Add("bir Kurp yada Geçiş Eğrisi Değil");
                L3.Add("Eleman Tipi");
                L3.Add("Km");
                // X appears at L3[28] and again at L3[30]; they are separate positions, so
                // dropping one of the duplicates would shift every entry after it.
                L3.Add("X");
                L3.Add("Some");
                L3.Add("X");
                L3.Add("Y");
                L3.Add("Kurp R");
                L3.Add("GeçişEğrisi L1");
                L3.Add("GeçişEğrisi A1");
                L3.Add("GeçişEğrisi L2");
                L3.Add("GeçişEğrisi A2");
                L3.Add("Kolon ayarları sadece okunabilir olduğundan işlem başarısız oldu.");
                L3.Add("Data uygun formatta değil");
                L3.Add("_Kopya");
                L3.Add("Güzergah başarılı.. ");
                L3.Add("Güzerh oluşturmak için bir polyline seç");
                L3.Add("Seçilen obje bir polyline olmalı.");
                L3.Add("Proje Hızı");
                L3.Add("Kilometre");
                L3.Add("Hiç Güzergah Bulunamadı");

                //L4 Dever Editörü
                L4.Add("Dever Editörü");
                // Superelevation editor texts, starting at L4[0] above; the Turkish and English
                // blocks list the same kinds of column headers and messages at matching indexes.
                L4.Add("İşlem Yapmak İçin Güzergah Adına Çift Tıkla Seçiniz:");
                L4.Add("Düşük Ray Kotu");
                L4.Add("Yüksek Ray Kotu");
                L4.Add("Eksen Ray Kotu");
                L4.Add("Güzergah Özel KM'leri Oluştur");
                L4.Add("OLUŞTUR / GÜNCELLE");
                L4.Add("SİL");
                L4.Add("Güzergah");
                L4.Add("Hiç Güzergah Bulunamadı");
                L4.Add("Kilometre");
                L4.Add("SolaDeverDış");
                L4.Add("SağaDeverDış");
                L4.Add("SolaDeverİç");
                L4.Add("SağaDeverİç");
                L4.Add("SolDışBanket");
                L4.Add("SağDışBanket");
                L4.Add("SolİçBanket");
                L4.Add("SağİçBanket");
                L4.Add("Proje Hızı");
                L4.Add("Ray Kot Farkı");
                L4.Add("Tabloda ilk 3 sütun boş bırakılamaz.");
                L4.Add("Tabloda ilk 2 sütun boş bırakılamaz.");
                L4.Add("Kolon ayarları sadece okunabilir olduğundan işlem başarısız oldu.");
                L4.Add("Data uygun formatta değil");
                // L4[25] begins with ". " and has no subject, so it reads as a sentence only when
                // something is placed before it. The identical text recurs at L4[30] below; the
                // two copies are separate positions.
                L4.Add(". Km hücresi boş olamaz");
                L4.Add(". Sola Dever hücresi boş olamaz");
                L4.Add(". Sağa Dever hücresi boş olamaz");
                L4.Add("Km değeri");
                L4.Add("değerinden küçük girilmeli");
                L4.Add(". Km hücresi boş olamaz");
                L4.Add(". Sola Dever hücresi boş olamaz");
                L4.Add("Bu hücre boş kalamaz");

                //L5 Profil Editörü
                L5.Add("Profil Editörü");
                // Profile editor texts, starting at L5[0] above. "Kurplu" and "Kurpsuz" below are
                // L5[5] and L5[6] and pair with With Curve and No Curve.
                L5.Add("Profilin Adı:");
                L5.Add("Profil-");
                L5.Add("Mevcut Güzergahlar:");
                L5.Add("Profil Tipi:");
                L5.Add("Kurplu");
                L5.Add("Kurpsuz");
                L5.Add("Seçili Güzergahtaki Profiller:");
                L5.Add("Profil Stili:");
                L5.Add("Profil Etiket Seti:");
                L5.Add("TABLODAN YENİ PROFİL OLUŞTUR");
                L5.Add("GÜNCELLE");
                L5.Add("FIX");
                L5.Add("SİL");
                L5.Add("Km");
                L5.Add("Kot");
                L5.Add("Kurp Boyu");
                L5.Add("Güzergahta tanımlı en az bir tane profil olmalı.");
                L5.Add("Bu isimle bir profil daha önce oluşturulmuş. ");
                L5.Add("Kopya");
                L5.Add("Kolon ayarları sadece okunabilir olduğundan işlem başarısız oldu.");
                L5.Add("Data uygun formatta değil");
                L5.Add("İlk Somede Kurp Olamaz");
                L5.Add("Son Somede Kurp Olamaz");
                L5.Add(". Km hücresi boş olamaz");
                L5.Add(". Kot hücresi boş olamaz");
                L5.Add(". Satırdaki Kot hücresi boş olamaz");
                // L5[27] and the next entry, L5[28], are each only part of a sentence; their
                // English counterparts at the same two indexes are split the same way.
                L5.Add("Km değeri");
                L5.Add("değerinden küçük girilmeli");
                L5.Add("ve");
                L5.Add("Kurpları Çakışıyor");
                L5.Add("Km'deki Kurp ile Çakışıyor");
                L5.Add("Hiç Güzergah Bulunamadı");
                //L6 Nokta Editörü
                L6.Add("Nokta Editörü");
                // Point editor texts, the longest section; "Nokta Editörü" above is L6[0]. L6[7]
                // to L6[14] are the column layout names, and letters such as λ and Φ in them are
                // ordinary characters of the stored text.
                L6.Add("COGO Nokta At");
                L6.Add("Nokta Grubu Düzenle");
                L6.Add("Nokta Stili Düzenle");
                L6.Add("Nokta Etiketi Düzenle");
                L6.Add("İçerikler");
                L6.Add("Tablo Sütun Düzeni");
                L6.Add("NN. X Y Z");
                L6.Add("NN. Y X Z");
                L6.Add("NN. X Y Z Açıklama");
                L6.Add("NN. Y X Z Açıklama");
                L6.Add("NN. λ Φ Z");
                L6.Add("NN. Φ λ Z");
                L6.Add("NN. λ Φ Z Açıklama");
                L6.Add("NN. Φ λ Z Açıklama");
                L6.Add("TAB' la Ayır");
                L6.Add("Boşlukla Ayır");
                L6.Add("Virgülle Ayır");
                L6.Add("Noktaları Tabloya Aktar");
                L6.Add("Dosyadan Nokta Al");
                L6.Add("Noktaları Dosyaya Aktar");
                L6.Add("Çoklu No Düzenle");
                L6.Add("Objelerden Nokta Üret");
                L6.Add("COGO Nokta Araçları");
                L6.Add("Seçilen İki Yüzeyin Kot Farkı");
                L6.Add("YÜKLE");
                L6.Add("NoktaGurubu");
                L6.Add("NoktaStili");
                L6.Add("NoktaEtiketi");
                L6.Add("İçerikler");
                L6.Add("_Yeni Etiket Stili");
                L6.Add("_Yeni Nokta Stili");
                L6.Add("Hata:");
                L6.Add("Nokta Atılacak Konuma Tıkla: ");
                L6.Add("Sıradaki Nokta İçin Tıkla: veya Çık [E]");
                L6.Add("Çık");
                L6.Add("N.N");
                L6.Add("X (Northing)");
                L6.Add("Y (Easting)");
                L6.Add("Z");
                L6.Add("Açıklama");
                L6.Add("Mevcut noktalar yeniden sıralı numaralanmıştır.");
                L6.Add("Guruba dahil edilecek objeleri seçiniz ");
                L6.Add("a");
                L6.Add("b");
                L6.Add("Image");
                L6.Add("BlokAdı");
                L6.Add("X");
                L6.Add("Y");
                L6.Add("Z");
                L6.Add("Enlem");
                L6.Add("Boylam");
                L6.Add("Uzunluk");
                L6.Add("Açı Birimi");
                L6.Add("m");
                L6.Add("dm");
                L6.Add("cm");
                L6.Add("km");
                L6.Add("inch");
                L6.Add("feet");
                L6.Add("Derece");
                L6.Add("Grad");
                L6.Add("Radyan");
                // The same text is stored at L6[63] and L6[64], and the English block repeats its
                // own pair at those indexes, so both copies must be kept or removed together to
                // leave later indexes unchanged.
                L6.Add("Derece° ' ''");
                L6.Add("Derece° ' ''");
                L6.Add("Grad° ' ''");
                L6.Add("NoktaNo");
                L6.Add("X");
                L6.Add("Y");
                L6.Add("Z");
                L6.Add("Açıklama");
                L6.Add("Enlem");
                L6.Add("Boylam");
                L6.Add("Yazı Büyüklüğü");
                L6.Add("Dönüklük:");
                L6.Add("Yazı Rengi");
                L6.Add("Değişimleri Mevcut Stillere Uygula");
                L6.Add("Etiket ΔX");
                L6.Add("Etiket ΔY");
                L6.Add("NOKTA ÖZELLİKLERİ");
                L6.Add("Nokta Büyüklüğü");
                L6.Add("RGB");
                L6.Add("Yeni Nokta Stili Adı");
                L6.Add("Yeni Etiket Stili Adı");
                L6.Add("Yeni Stilleri Oluştur");
                L6.Add("Nokta Üretilecek Objeleri Seç");
                L6.Add("Noktalardan");
                L6.Add("Çizgilerin Uç Noktalarından");
                L6.Add("2dPolyLine Kırık Noktalarından");
                L6.Add("3dPolyLine Kırık Noktalarından");
                L6.Add("Yüzeylerin Üçgenlerinden");
                L6.Add("Metin Objelerinden");
                L6.Add("Mtext Objelerinden");
                L6.Add("Hepsini Seç");
                L6.Add("Temizle");
                L6.Add("Üretilecek Noktaların Kotu Durumu");
                L6.Add("Noktalar Objeden Kotlansın");
                L6.Add("Noktaların Kotu Sabit Olsun");
                L6.Add("Sabit Kot:");
                L6.Add("Text'ler İçeriğinde Yazılı Kotta Olsun");
                L6.Add("Yeni Sıralamanın İlk NOKTA NOSU:");
                L6.Add("Tüm Noktaları Yeniden Numaralandır");
                L6.Add("Başlangıç NOKTA NO:");
                L6.Add("Bitiş          NOKTA NO:");
                L6.Add("Başlangıç - Bitiş Nokta Nolar Arasında Sıralı Numaralandır");
                L6.Add("KAPAT");
                L6.Add("Bileşenler");
                L6.Add("CogoNokta Kotunun Seçilen Yüzeyin Kotundan Farkı");
                L6.Add("Seçilen Noktaları Seçilen Yüzeyden Kotlandır");
                L6.Add("Seçilen Noktaları Seçilen Profilden Kotlandır");
                L6.Add("Sonuçları Nokta Açıklamasına Yazdır");
                L6.Add("Sonuçları Nokta Kotuna Yazdır");
                // L6[112], the last point editor entry; it pairs with From Circles in the English
                // block.
                L6.Add("Çemberlerden");


                //L7 Dil Seçenekleri
                L7.Add("ChngLang");
                // Language options texts. L7[2] and L7[3] are the two language names, L7[5]
                // "Lisans Süresi:" pairs with License Duration: at the same index, and L7[6] is
                // the day unit.
                L7.Add("Dil Seçenekleri");
                L7.Add("Türkçe");
                L7.Add("İngilizce");
                L7.Add("Kaydet ve Ana Menüye Dön");
                L7.Add("Lisans Süresi:");
                L7.Add("gün");


                //L8 ExceleAktar
                L8.Add("Seçilen dosya");
                // Excel export texts; "Seçilen dosya" above is L8[0] and the list has four entries
                // in each language.
                L8.Add("Excel spreadsheet Seç");
                L8.Add("ExceleAktar");
                L8.Add("Dosya Kullanımda");


                //L9 Tabloya Aktar
                L9.Add("Hacim Hesap Sonuçları");
                // Volume result table texts; "Hacim Hesap Sonuçları" above is L9[0]. The placement
                // prompt is L9[10] and pairs with the English prompt at L9[10].
                L9.Add("Kilometre");
                L9.Add("Ara Mesafe (m)");
                L9.Add("Ölçülen Alan (m²)");
                L9.Add("Proje Dışı Alan (m²)");
                L9.Add("Proje İçi Alan (m²)");
                L9.Add("Ölçülen Hacim (m³)");
                L9.Add("Proje Dışında Kalan Hacim (m³)");
                L9.Add("Proje İçinde Kalan Hacim (m³)");
                L9.Add("Proje Alanı (m²)");
                L9.Add("Tablonun yerleştirileceği noktaya tıklayınız.");
                L9.Add("Proje Alan:");
                L9.Add("Ölçülen Alan:");
                L9.Add("Proje Dışında Alan:");
                L9.Add("Proje İçindeki Alan:");


                //L10 BelgeyeÇizdir
                L10.Add("Bir tablo seçiniz");
                // Table drawing messages; "Bir tablo seçiniz" above is L10[0] and this is L10[1].
                L10.Add("Seçilen eleman tablo değil");
                L10.Add("Dökümana yazdırılamadı.");

                //L11 TabloGüncelle
                L11.Add("Güncellemek için Spredsheet genişliği seçiniz.");
                // Table update messages, L11[1] here; the English block stores these same three
                // Turkish strings, so this section reads the same in both languages.
                L11.Add("Seçilen eleman tablo değil");
                L11.Add("İstisnai durum:");

                //L12 Kesit Editörü
                L12.Add("Kesit İşlemleri");
                // Cross section and stripping texts; "Kesit İşlemleri" above is L12[0]. The
                // default surface name prefix below is L12[14] and keeps its trailing hyphen, as
                // the English entry at that index does.
                L12.Add("Kesit Güzergahı");
                L12.Add("Kesit Grubu");
                L12.Add("Kesitler");
                L12.Add("Sıyırma Kazısı Uygulanacak Yüzey ve Referans Yüzeyi:");
                L12.Add("Sıralama Değiştir");
                L12.Add("Sıyırma Kalınlığı:");
                L12.Add("Kesitin Tamamında Sıyırma Uygula");
                L12.Add("Sadece Dolguda Sıyırma Uygula");
                L12.Add("Sadece Yarmada Sıyırma Uygula");
                L12.Add("Referans Yüzeyi Sınırlarıyla Uygula");
                L12.Add("İlk Yüzeyi TXT Aktar");
                L12.Add("Kesitten 3dPolyler Üretilsin");
                L12.Add("Sıyırma Yüzeyi Adı:");
                L12.Add("SIYIRMA-YÜZEYİ-");
                L12.Add("Sıyırma Yüzeyini Oluştur");
                L12.Add("İşleme Uygun Olmayan Kriter Bulunuyor");
                L12.Add("İşleme Uygun Olmayan Kesit Bulunuyor");
                L12.Add("Sıyırma Yüzeyi Oluşturuldu");
                L12.Add("Sıyırma Yüzeyi");
                // L12[20] and L12[21] are English text in both language blocks.
                L12.Add("Failed to add the boundary: ");
                L12.Add("Surface create failed:");
                L12.Add("Hiç Güzergah Bulunamadı");


                //L13 Tünel Araçları
                L13.Add("TunelTuru");
                // Tunnel control texts; "TunelTuru" above is L13[0] and this is L13[1].
                L13.Add("NATM");
                L13.Add("Bloklari Listele");
                L13.Add("Ekrandan Blok Seç");
                L13.Add("Noktaları Ekrandan Seç");
                L13.Add("Sayfadaki Tüm Noktaları Kullan");
                L13.Add("Noktalari Guruplandırma Toleransı:");
                L13.Add("Farklar Yazı Boyu:");
                L13.Add("Farklar Prezisyonu:");
                L13.Add("Alanlar Prezisyonu:");
                L13.Add("Hacim Prezisyonu:");
                L13.Add("Kot Prezisyonu:");
                L13.Add("KM Prezisyonu:");
                L13.Add("Ölçek Baz:");
                L13.Add("Kesit Renk Ayarları:");
                L13.Add("Kesitler Arası Mesafe:");
                L13.Add("Kesit Sağında Boşluk:");
                L13.Add("Kesit Solunda Boşluk:");
                L13.Add("Kesit Üstünde Boşluk:");
                L13.Add("Kesit Altında Boşluk:");
                L13.Add("Yatay Grid Çizgi Aralığı:");
                L13.Add("Dikey Grid Çizgi Aralığı:");
                L13.Add("Çerçeve:");
                L13.Add("Ana Gridler:");
                L13.Add("Diğer Gridler:");
                L13.Add("Fark Çizgileri:");
                L13.Add("Bilgi Yazı:");
                L13.Add("Dışarıda Alan:");
                L13.Add("İçeride Alan:");
                L13.Add("Dever Uygula");
                L13.Add("Uygulanacak Dever Sütunu:");
                L13.Add("Sol");
                L13.Add("Sağ");
                L13.Add("Boş Satır Ekle");
                L13.Add("Ekrandaki Tabloyu Dışarı Aktar");
                L13.Add("Image");
                L13.Add("BlokAdı");
                L13.Add("Seçilen nokta güzergah dışında.");
                L13.Add("Kesitleri çizdirmek için Tıklayıp sonra Sağklik yapınız");
                L13.Add("Block");
                L13.Add("not found.");
                L13.Add("Güzergah");
                L13.Add("Kilometre:");
                L13.Add("Kıyas Kotu:");
                L13.Add("HataFound why:");
                L13.Add("Disposed Object:");
                L13.Add("Blok obje listeden seçilmeli");
                L13.Add("The Plane does not slice the Surface.");
                L13.Add("Hiç Güzergah Bulunamadı");
                L13.Add("En az 1 tane Tipkesit Blok Adı Listelenmiş olmalı");
                L13.Add("Uygulanacak Tipkesitler için KM aralıkları girilmeli");
                // L13[51] to L13[53] begin with ". " and carry no row number, so they form a
                // sentence only with text placed in front of them.
                L13.Add(". Km hücresi boş olamaz");
                L13.Add(". Satırdaki Km hücresi boş olamaz");
                L13.Add(". Satırdaki Tipkesit hücresi boş olamaz");
                L13.Add("Km değeri");
                L13.Add("değerinden küçük girilmeli");
                L13.Add("değerinden Büyük girilmeli");
                L13.Add("Seçilen Güzergahta tanımlı profili seçiniz.");
                L13.Add("KM Baş");
                L13.Add("KM Son");
                L13.Add("Tip");
                L13.Add("Referans Profili:");
                L13.Add("inter.");
                L13.Add("Kontrol Türü:");
                L13.Add("Kazı Kontrolü");
                L13.Add("Açılım Noktaları Üret");
                L13.Add("Bir Nokta Gurubunu Kullan");
                L13.Add("İki Ölçmenin COGO Nokta Gurubunu Kullan");
                L13.Add("Nokta Gurubu");
                L13.Add("1 Gurup Seçiniz");
                L13.Add("2 Gurup Seçiniz");
                L13.Add("Butona Tekrar Basın");
                //L14 Dosya Yükle
                L14.Add("Dosya Yükle");
                // File import texts, L14[0] above to L14[6]; the three delimiter names L14[2] to
                // L14[4] repeat those in L6 but are separate entries of this section.
                L14.Add("Dosya Seç");
                L14.Add("TAB' la Ayır");
                L14.Add("Boşlukla Ayır");
                L14.Add("Virgülle Ayır");
                L14.Add("Sütun Sayısı:");
                L14.Add("YÜKLE");
                //L15 Kotİşlemleri

                L15.Add("Kot İşlemleri");
                // Elevation operation texts; "Kot İşlemleri" above is L15[0] and the list runs to
                // L15[11], matching the English list in length.
                L15.Add("Yüzeylerle İşlemler");
                L15.Add("Seçilen İki Yüzeyin Kot Farkı");
                L15.Add("CogoNokta Kotunun Seçilen Yüzeyin Kotundan Farkı");
                L15.Add("Seçilen Noktaları Seçilen Yüzeyden Kotlandır");
                L15.Add("Profille İşlemler");
                L15.Add("Seçilen Noktaları Seçilen Profilden Kotlandır");
                L15.Add("Seçilen Noktaları Seçilen Profilden Kotfarkıyla Kotlandır");
                L15.Add("Sonuçları Nokta Açıklamasına Yazdır");
                L15.Add("Sonuçları Nokta Kotuna Yazdır");
                L15.Add("İşlemlere Eğim Dahil Edilsin");
                L15.Add("Sabit Eğim");
                //L16 Hesaplar
                L16.Add("Hesaplar");
                // Calculation menu texts, L16[0] above through L16[10], which is the "***" entry
                // in both languages.
                L16.Add("POLİGON HESAPLAR");
                L16.Add("Rasat Yönetimi");
                L16.Add("Dayalı Poligon Hesabı");
                L16.Add("Kapalı Poligon Hesabı");
                L16.Add("Açık Poligon Hesabı");
                L16.Add("NİVELMAN HESAPLARI");
                L16.Add("Geometrik Nivelman Hesabı");
                L16.Add("Trigonometrik Nivelman Hesabı");
                L16.Add("Nivelman Data Yönetimi");
                L16.Add("***");
                //L17 Dayalı Poligon Gui
                L17.Add("Dayalı Poligon Hesabı");
                // Traverse calculation texts; "Dayalı Poligon Hesabı" above is L17[0]. Entries
                // from L17[2] on are short column headers that pair by index with the English
                // ones.
                L17.Add("Kontrol Et ve Koordinatları Hesapla");
                L17.Add("N.N");
                L17.Add("Y");
                L17.Add("X");
                L17.Add("Açı");
                L17.Add("Açı Düzeltme");
                L17.Add("Mesafe");
                L17.Add("Semtler");
                L17.Add("ΔY");
                L17.Add("ΔX");
                L17.Add("ΔY Düzeltme");
                L17.Add("ΔX Düzeltme");
                L17.Add("YeniY");
                L17.Add("YeniX");
                L17.Add("Yapıştır");
                L17.Add("Yeni Hesaplanan Noktaları Üret");
                L17.Add("Tabloyu Çizdir");
                //L18 Geometrik Nivelman Gui
                L18.Add("Geometrik Nivelman Hesabı");
                // Geometric levelling texts, L18[0] above to L18[15]; the Δ symbols are part of
                // the stored text.
                L18.Add("İlk Nokta");
                L18.Add("İkinci Nokta");
                L18.Add("Δ Gidiş");
                L18.Add("Δ Dönüş");
                L18.Add("Fark");
                L18.Add("Δ Ort.");
                L18.Add("Nivelman Yolu");
                L18.Add("Düzeltme");
                L18.Add("Düzeltilmiş Δh");
                L18.Add("Geçki Baş-Son");
                L18.Add("Kot Geçki Baş-Son");
                L18.Add("Kot");
                L18.Add("Yapıştır");
                L18.Add("Mesafelere Göre Hata Dağıtılsın");
                L18.Add("HESAPLA");
                //L19 Rasat Yönetimi
                L19.Add("Rasat");
                // Observation management texts; "Rasat" is L19[0] and is the same word in both
                // blocks. Several headers such as Easting(m) are English in both languages.
                L19.Add("DN");
                L19.Add("BN");
                L19.Add("Yatay Açı");
                L19.Add("Düşey Açı");
                L19.Add("Eğik Mesafe");
                L19.Add("Yatay Mesafe");
                L19.Add("Ref.Yük.");
                L19.Add("Alet.Yük.");
                L19.Add("Easting(m)");
                L19.Add("Northing(m)");
                L19.Add("Height(m)");
                L19.Add("AtmsphrcPpm.");
                L19.Add("PrsmType");
                L19.Add("PrsmConst");
                L19.Add("EDMType");
                L19.Add("ATR");
                L19.Add("Yapıştır");
                L19.Add("Kontrol Et ve İndirgemeleri Yap");
                L19.Add("Tablodaki Yatay Mesafeleri Kullan");
                L19.Add("Yatay Mesafeleri Hesapla");
                L19.Add("Tabloyu Çizdir");
                L19.Add("Rasat Çizelgesi");
                L19.Add("DN");
                L19.Add("BN");
                L19.Add("Ort. Yatay Açı");
                L19.Add("Ort. Düşey Açı");
                L19.Add("Ort. Yatay Mesafe");
                L19.Add("Ort. Dh");
                //L20 Profil Çizdir
                L20.Add("Profil Çizdirme");
                // Profile drawing texts; "Profil Çizdirme" above is L20[0].
                L20.Add("Güzergah Seçiniz");
                L20.Add("Profil Çizim Stili Seçiniz");
                L20.Add("Profil Band Stili Seçiniz");
                L20.Add("PROFİL ÇİZİMİ");
                L20.Add("Profilin Tamamını Çizdir");
                L20.Add("Profili Eşit KM Aralıkla Bölerek Çizdir");
                L20.Add("Profili Eş Parçalara Bölerek Çizdir");
                L20.Add("Profili Tablodaki KM lere Bölerek Çizdir");
                L20.Add("Eşit Km Aralığı (m.)");
                L20.Add("Eş Parça Sayısı");
                L20.Add("Profiller Arası Mesafe");
                L20.Add("Bindirme Miktarı");
                L20.Add("Profil Blümlerinin Adı");
                L20.Add("Profil Bölümü");
                L20.Add("Profil Band İçerik Aktarıcı");
                L20.Add("Başlangıç Km");
                L20.Add("Bitiş Km");
                L20.Add("Bitiş Km Başlangıç Km'den Büyük Olmalı");
                L20.Add("Başlangıç Km, bir önceki Başlangıç Km'den büyük ya da eşit olmalı.");
                L20.Add("Profilin Çizdirileceği Konuma Tıklayınız: ");
                L20.Add("Tabloda sütunlar boş bırakılamaz.");
                // L20[22] and L20[23] start with a space and L20[22] also ends with one; the
                // spacing is part of the stored text, and the English entries at the same indexes
                // are padded the same way.
                L20.Add(" olmalı veya ");
                L20.Add(" olmalı.");
                L20.Add("Bant Özelliği Kopyalanacak Profile Çizimi Seçiniz: ");
                L20.Add("Seçilen obje bir Profil Çizimi Değil.");
                L20.Add("Kopyalanan Özelliğin Aktarılacağı Profil Çizimini Seçmek İçin: ");
                L20.Add("Profile View Bant satırları Örtüşmüyor. ");

                //L21 Giris
                L21.Add("Giriş");
                // Login and license texts; "Giriş" above is L21[0].
                L21.Add("Bağlanıyor..");
                L21.Add("ANASAYFA");
                L21.Add("AKTİVASYON FORMU");
                L21.Add("LİSANS MAĞAZASI");
                // L21[5]; pairs with the English registration notice at the same index.
                L21.Add("Kayıt var. Onay için iletişime geçiniz: 0500 000 00 00, support@contact.example");
                L21.Add("*Kullanıcı bilgileri bulunamadı.");
            }





            else if (language == "ENG")
            {


                ///ANA FORM

                L1.Add("Main Form");
                // L1[1] in English; unlike the Turkish L1[1] it contains a newline character, so
                // the text splits into two lines wherever a newline is displayed as a break.
                L1.Add("Surface Analysis\n&& Volume");
                L1.Add("Aligment Creation Editor");
                L1.Add("Superelevation Editor");
                L1.Add("Profile Creation Editor");
                L1.Add("CogoPoint Works");
                L1.Add("SubStructure Tools");
                L1.Add("Cross Section Works");
                L1.Add("Tunnel Control");
                L1.Add("Calculations");
                L1.Add("Corridor Tools");
                L1.Add("------------- LICENSE STORE -------------");                
                //Yuzey Analizi
                L2.Add("Surface Analysis");
                // English surface analysis texts from L2[1] on, paired by index with the Turkish
                // L2 entries.
                L2.Add("Select by Double Clikcking on 2 surfaces to Create Surface Analysis:");
                L2.Add("Analysis Surface Name:");
                L2.Add("Surface Analysis -");
                L2.Add("Previous Surface");
                L2.Add("Actual Surface");
                L2.Add("Change Oreder");
                L2.Add("Create Analysis/Volume Surface from Selected Surfaces");
                L2.Add("Transition of 2 Color with their 0 values");
                L2.Add("1 Color Tones Transition");
                L2.Add("Direct Transition of 2 Colors");
                L2.Add("Min. Differance");
                L2.Add("Color of the Top Region");
                L2.Add("Max. Differance");
                L2.Add("Color of the Bottom Region");
                L2.Add("Colors Transition Settigns");
                L2.Add("By the Number of Regions:");
                L2.Add("By the Range Difference:");
                L2.Add("Min. Tone Range Value:");
                L2.Add("Aply on Only Red Tones");
                L2.Add("Aply on Only Green Tones");
                L2.Add("Aply on Only Blue Tones");
                // L2[22] holds the same Turkish text in both language blocks.
                L2.Add("Tabloya Aktar");
                L2.Add("APPLY COLORING");
                L2.Add("First You Must Select the Analysis Surface from the List to Apply Coloring on it!");
                L2.Add("Cut");
                L2.Add("Fill");
                L2.Add("Results of Volumes Calculations:");
                L2.Add("Cut Volume:");
                L2.Add("Fill Volume:");
                L2.Add("Net:");
                L2.Add("CLICK here Then Click on the Screen to Drawing the Results");
                L2.Add("Error");
                L2.Add("At least 4 Regions are Requared to use Transition of Two Colors with Their Zero Values");
                L2.Add("Updates failed due to read only column setting.");
                L2.Add("The data you pasted is in the wrong format for the cell.");
                L2.Add("Click on a Location on the Screen to Draw Volume Calculation Results: ");
                L2.Add("Volume:");
                L2.Add("Lower Value");
                L2.Add("Higher Value:");
                L2.Add("Color Value:");
                L2.Add("Preview");
                //Alinyman Editörü
                L3.Add("Alignment Editor");
                // English alignment texts; L3[14] below, "Tangent:", pairs with "Aliyivman:" at
                // the same index in the Turkish block.
                L3.Add("Existing Alignments");
                L3.Add("Alignment From Polyline");
                L3.Add("Apply Filter");
                L3.Add("PI Points");
                L3.Add("Alignment Name:");
                L3.Add("Alignment-");
                L3.Add("Alignment Type:");
                L3.Add("Normal Type"); 
                L3.Add("Rail Type");
                L3.Add("Alignment Style:");
                L3.Add("Alignment Label Set:");
                L3.Add("APPLY Changes");
                L3.Add("CREATE NEW ALIGNMENT");
                L3.Add("Tangent:");
                L3.Add("Curve:");
                L3.Add("Spiral:");
                L3.Add("Entity");
                L3.Add("is an Arc");
                L3.Add("is an SC, length:");
                L3.Add("is an CS, length:");
                L3.Add("is a Spiral, length:");
                L3.Add("is a SCS, length:");
                L3.Add("is a Line, length:");
                L3.Add("is a SS, length:");
                L3.Add("is not a spiral or arc.");
                L3.Add("Entity Type");
                L3.Add("Km");
                L3.Add("X");
                L3.Add("PI");
                L3.Add("X");
                L3.Add("Y");
                L3.Add("Curve R");
                L3.Add("Spiral L1");
                L3.Add("Spiral A1");
                L3.Add("Spiral L2");
                L3.Add("Spiral A2");
                L3.Add("updates failed due to read only column setting");
                L3.Add("The data you pasted is in the wrong format for the cell.");
                L3.Add("_Copy");
                L3.Add("Alignment Creation Successful.. ");
                L3.Add("Select a Polyline to Create an ALignment");
                L3.Add("Selected Element Must be a Polyline.");
                L3.Add("Design Speed");
                L3.Add("Station");
                L3.Add("Any Alignment Found");
                //Dever Editörü
                L4.Add("Superelevation Editor");
                // English superelevation texts; L4[1] here pairs with the Turkish double-click
                // prompt at L4[1].
                L4.Add("Select with Double Clicking on Alignment Name to Start:");
                L4.Add("Lower Rail Elevation");
                L4.Add("Higher Rail Elevation");
                L4.Add("Center Elevation");
                L4.Add("Write Alignment Geometry Stations");
                L4.Add("CREATE / UPDATE");
                L4.Add("DEL");
                L4.Add("Alignment");
                L4.Add("Any Alignmet Found");
                L4.Add("Station");
                L4.Add("Left Superelvation Out");
                L4.Add("Right Superelevation Out");
                L4.Add("Left Superelvation In");
                L4.Add("Right Superelevation In");
                L4.Add("Left Shoulder Out");
                L4.Add("Right Shoulder Out");
                L4.Add("Left Shoulder In");
                L4.Add("Right Shoulder In");
                L4.Add("Design Speed");
                L4.Add("Rail Elevation Difference");
                L4.Add("First 3 Rows of the Table Can not be Empty.");
                L4.Add("First 2 Rows of the Table Can not be Empty.");
                L4.Add("updates failed due to read only column setting.");
                L4.Add("The data you pasted is in the wrong format for the cell.");
                // English counterpart of L4[25]; these tails start with "th " where the Turkish
                // ones start with ". ", and the same text recurs at L4[30].
                L4.Add("th Station Cell Can not be Empty");
                L4.Add("th Left Superelevation Cell Can not be Empty");
                L4.Add("th Right Superelevation Cell Can not be Empty");
                L4.Add("Station Value");
                L4.Add("must entered lower than");
                L4.Add("th Station Cell Can not be Empty");
                L4.Add("th Left Superelevation Cell Can not be Empty");
                L4.Add("This Cell Can not be Empty");
                //Profil Editörü
                L5.Add("Profile Editor");
                // English profile editor texts; L5[1] here pairs with "Profilin Adı:".
                L5.Add("Profile Name:");
                L5.Add("Profile-");
                L5.Add("Existing Alignments:");
                L5.Add("Profile Type:");
                L5.Add("With Curve");
                L5.Add("No Curve");
                L5.Add("Profiles of Selected Aignment:");
                L5.Add("Profile Style:");
                L5.Add("Profile Label Style:");
                L5.Add("CREATE NEW PROFILE FROM TABLE");
                L5.Add("UPDATE");
                L5.Add("FIX");
                L5.Add("DEL");
                L5.Add("Km");
                L5.Add("Elevation");
                L5.Add("Curve Length");
                L5.Add("Selected Alignment Must has at least one profile.");
                L5.Add("A Profile was Created With This Name Already. ");
                L5.Add("Copy");
                L5.Add("updates failed due to read only column setting.");
                L5.Add("The data you pasted is in the wrong format for the cell.");
                L5.Add("No Curve Can not be Exist on the First PI Point");
                L5.Add("No Curve Can not be Exist on the Last PI Point");
                L5.Add("th Station Cell Can not be Empty");
                L5.Add("th Elevation Cell Can not be Empty");
                L5.Add("th Row Elevation Cell Can not be Empty");
                L5.Add("Station Value");
                L5.Add("must be entered lower");
                L5.Add("and");
                L5.Add("Curves are Intersecting Each Other");
                L5.Add("Station Curve is Intersecting");
                L5.Add("Any ALignment Found");
                //Nokta Editörü
                L6.Add("Cogo Point Editor");
                // English point editor texts from L6[1], paired by index with the Turkish list
                // above.
                L6.Add("Add COGO Point Manually");
                L6.Add("Edit Point Group");
                L6.Add("Edit Point Style");
                L6.Add("Edit Point Lable");
                L6.Add("Contents");
                L6.Add("Table Column Design");
                L6.Add("PN. X Y Z");
                L6.Add("PN. Y X Z");
                L6.Add("PN. X Y Z Description");
                L6.Add("PN. Y X Z Description");
                L6.Add("PN. λ Φ Z");
                L6.Add("PN. Φ λ Z");
                L6.Add("PN. λ Φ Z Description");
                L6.Add("PN. Φ λ Z Description");
                L6.Add("TAB' Delimited");
                L6.Add("Space Delimited");
                L6.Add("Comma Delimited");
                L6.Add("Load Points to Table");
                L6.Add("Load From File");
                L6.Add("Export Points");
                L6.Add("Points Number Edit");
                L6.Add("Points From Objects");
                L6.Add("COGO Point Tools");
                L6.Add("Elevation Differences of Selected Two Surfaces at COGO Points");
                L6.Add("LOAD");
                L6.Add("PointGroup");
                L6.Add("PointStyle");
                L6.Add("PointLabel");
                L6.Add("Contents");
                L6.Add("_New Label Style");
                L6.Add("_New Point Style");
                L6.Add("Error:");
                L6.Add("Click on the Screen for Point Creation: ");
                L6.Add("Click for Next Point: or Exit [E]");
                L6.Add("Exit");
                L6.Add("P.N");
                L6.Add("X (Northing)");
                L6.Add("Y (Easting)");
                L6.Add("Z");
                L6.Add("Description");
                L6.Add("Existing Points are Renumbered.");
                L6.Add("Select Points that will be Added to a New Group ");
                L6.Add("a");
                L6.Add("b");
                L6.Add("Image");
                L6.Add("BlockName");
                L6.Add("X");
                L6.Add("Y");
                L6.Add("Z");
                L6.Add("Latit");
                L6.Add("Long");
                L6.Add("Length");
                L6.Add("Angle Unit");
                L6.Add("m");
                L6.Add("dm");
                L6.Add("cm");
                L6.Add("km");
                L6.Add("inch");
                L6.Add("feet");
                L6.Add("Degree");
                L6.Add("Gradian");
                L6.Add("Radian");
                // English duplicates at L6[63] and L6[64], matching the Turkish pair at the same
                // indexes.
                L6.Add("Degree° ' ''");
                L6.Add("Degree° ' ''");
                L6.Add("Gradian° ' ''");
                L6.Add("PointNo");
                L6.Add("X");
                L6.Add("Y");
                L6.Add("Z");
                L6.Add("Description");
                L6.Add("Latitude");
                L6.Add("Longitude");
                L6.Add("Text Height");
                L6.Add("Rotation:");
                L6.Add("Text Color");
                L6.Add("Apply Changes to Existing Styles");
                L6.Add("Label ΔX");
                L6.Add("Label ΔY");
                L6.Add("POINT PROPERTIES");
                L6.Add("Point Height");
                L6.Add("RGB");
                L6.Add("New Point Style Name");
                L6.Add("New Label Style Name");
                L6.Add("Create New Styles");
                L6.Add("Select Objects to Create Points from");
                L6.Add("From Points");
                L6.Add("Start & End of Lines");
                L6.Add("2dPolyLine Break Points");
                L6.Add("3dPolyLine Break Points");
                L6.Add("From Triangles of Surfaces");
                L6.Add("From Text Objects");
                L6.Add("From Mtext Objects");
                L6.Add("Select All");
                L6.Add("Clear");
                L6.Add("Elevation Condition of Points to be Generated");
                L6.Add("Elevate Points from Objects");
                L6.Add("Elevate Points with Constant Value");
                L6.Add("Constant Elevation:");
                L6.Add("Elevate Texts from Their Text Contents");
                L6.Add("First POINT NUMBER of the Renumbering:");
                L6.Add("Renumber All Points");
                L6.Add("Starter      POINT NUMBER:");
                L6.Add("Ending         POINT NUMBER:");
                L6.Add("Renumber Between Starter - Ending Point's Number");
                L6.Add("CLOSE");
                L6.Add("Components");
                L6.Add("Difference Between COGO Point Elevation - Selected Surface");
                L6.Add("Elevation Selected Points From Chosen Surface");
                L6.Add("Elevation Selected Points From Selected PROFILE");
                L6.Add("Place the Results to Point Descriptions");
                L6.Add("Place the Results to Point Elevations");
                L6.Add("From Circles");

                //Dil Ayarları
                L7.Add("Change Language");
                // English language option texts; L7[2] and L7[3] name the two languages here as
                // well.
                L7.Add("Language Options");
                L7.Add("Turkish");
                L7.Add("English");
                L7.Add("Save and Bact to Main Menu");
                L7.Add("License Duration:");
                L7.Add("day");

                //Excele Aktar
                L8.Add("Selected File");
                // English Excel export texts, L8[1] here through L8[3].
                L8.Add("Select Excel spreadsheet to link");
                L8.Add("ExcelFileToLink");
                L8.Add("The File is Already in Use");

                //Tabloya Excele Aktar
                L9.Add("Volumes Calculation Results");
                // English volume table texts; the placement prompt below is L9[10].
                L9.Add("Station");
                L9.Add("Intermediate Distance (m)");
                L9.Add("Measured Area (m²)");
                L9.Add("Over Project Area (m²)");
                L9.Add("Under Project Area (m²)");
                L9.Add("Measured Volume (m³)");
                L9.Add("Over Project Volume (m³)");
                L9.Add("Under Project Volume (m³)");
                L9.Add("Project Area (m²)");
                L9.Add("Click on the Screen to Add Result Table.");
                L9.Add("Project Area:");
                L9.Add("Measured Area:");
                L9.Add("Over Project Area:");
                L9.Add("Under Project Area:");
                

                //BelgeyeÇizdir
                L10.Add("Bir tablo seçiniz");
                L10.Add("Seçilen eleman tablo değil");
                L10.Add("Bir tablo seçiniz");
                L10.Add("Dökümana yazdırılamadı.");

                //TabloGüncelle
                L11.Add("Güncellemek için Spredsheet genişliği seçiniz.");
                // Identical to the Turkish L11 entries, so this section reads the same whichever
                // language is chosen.
                L11.Add("Seçilen eleman tablo değil");
                L11.Add("İstisnai durum:");

                //Kesit Editörü
                L12.Add("Sectional Works");
                // English section and stripping texts; L12[14] below keeps its trailing hyphen
                // like the Turkish entry.
                L12.Add("Alignments");
                L12.Add("Section Group");
                L12.Add("Sections");
                L12.Add("Surface to Apply Stripting and Referance Surface:");
                L12.Add("Change Ordering");
                L12.Add("Stripting Thickness:");
                L12.Add("Stripting to All Whole Section");
                L12.Add("Stripting to Only Fill Parts");
                L12.Add("Stripting to Only Cut Parts");
                L12.Add("Stripting with Referance Limits");
                L12.Add("Export First Surface as TXT");
                L12.Add("Generate 3dPolies From Section");
                L12.Add("Stripting Surface Name:");
                L12.Add("STRIPTING-SURFACE-");
                L12.Add("Generate Stripting Surface");
                L12.Add("There is an Unsuitable Criteria");
                L12.Add("There is an Unsuitable Section. Such as an Empty Section");
                L12.Add("Stripting Surface was Generated");
                L12.Add("Stripting Surface");
                L12.Add("Failed to add the boundary: ");
                L12.Add("Surface create failed:");
                L12.Add("Any Alignment Found");

                //Tünel Araçları
                L13.Add("Sectional Control");
                // English tunnel control texts, from L13[1].
                L13.Add("TBM");
                L13.Add("List Blocks");
                L13.Add("Select Block from Scren");
                L13.Add("Select Points from Screen");
                L13.Add("Use All Points in the Drawing");
                L13.Add("Grouping Points Tolarence:");
                L13.Add("Differences Text Height:");
                L13.Add("Differences Precision:");
                L13.Add("Areas Precision:");
                L13.Add("Volume Precision:");
                L13.Add("Elevation Precision:");
                L13.Add("STN Precision:");
                L13.Add("Scaling Base:");
                L13.Add("Section Color Settings:");
                L13.Add("Distance Between Sections:");
                L13.Add("Gap on the Right:");
                L13.Add("Gap on the Left:");
                L13.Add("Gap on the Up:");
                L13.Add("Gap on the Down:");
                L13.Add("Horizontal Grid Line Interval:");
                L13.Add("Vertical Grid Line Interval:");
                L13.Add("Border:");
                L13.Add("Major Grids:");
                L13.Add("Minor Gridler:");
                L13.Add("Difference Lines:");
                L13.Add("Information Text:");
                L13.Add("Over Project Area:");
                L13.Add("Under Project Area:");
                L13.Add("Apply Superelevation");
                L13.Add("Superelevation Side to Apply:");
                L13.Add("Left");
                L13.Add("Right");
                L13.Add("Add an Empty Row");
                L13.Add("Export the Table On the Screen");
                L13.Add("Image");
                L13.Add("BlockName");
                L13.Add("Selected Point is Out of the Alignment.");
                L13.Add("To Drawing Sections Click On the Screen. After Drawing ended, RightClick.");
                L13.Add("Block");
                L13.Add("not found.");
                L13.Add("Alignment");
                L13.Add("Station:");
                L13.Add("Reference Elevation:");
                L13.Add("HataFound why:");
                L13.Add("Disposed Object:");
                L13.Add("A Block Object Must be Selected from the List");
                L13.Add("The Plane does not slice the Surface.");
                L13.Add("Any Alignment Found.");
                L13.Add("At least 1 Typical Block Name Should be Listed");
                L13.Add("STN Intervals Should be Entered to apply Typical Blocks");
                L13.Add(". Km Cell Can not be Empty");
                L13.Add(". Row Km Cell Can not be Empty");
                L13.Add(". Row Typical Section Cell Can not be Empty");
                L13.Add("Stn Value");
                L13.Add("value can not be higher");
                L13.Add("value can not be lower");
                L13.Add("Select Profile defined at Selected Alignment");
                L13.Add("STN Start");
                L13.Add("STN End");
                L13.Add("Type");
                L13.Add("Reference Profile:");
                L13.Add("inter.");
                L13.Add("Control Type:");
                L13.Add("Cut Surface Controlling");
                L13.Add("Generate Unfolded Points");
                L13.Add("Use One COGO Point Group");
                L13.Add("Use Two COGO Point Groups Measured");
                L13.Add("Point Group");
                L13.Add("Choose 1 Group");
                L13.Add("Choose 2 Groups");
                L13.Add("Press This Button Again");

                //Dosya Yükle
                L14.Add("File Import");
                // English file import texts, L14[1] through L14[6].
                L14.Add("Import File");
                L14.Add("TAB' Delimited");
                L14.Add("Space Delimited");
                L14.Add("Comma Delimited");
                L14.Add("Number of Columns:");
                L14.Add("OK");
                //Kot İşlemleri
                L15.Add("Elevation Operations");
                // English elevation operation texts, L15[1] through L15[11].
                L15.Add("Operations With Surfaces");                                 
                L15.Add("Elevation Difference of Two Selected Surfaces");
                L15.Add("Elevation Difference of CogoPoint Elevation and Selected Surface Elevation");
                L15.Add("Elevate the Selected Points From Selected Surface");
                L15.Add("Operations With Profiles");
                L15.Add("Elevate the Selected Points from Selected Profile");
                L15.Add("Calculate Elevation Difference Between Selected Points Elevation and Selected Profile");
                L15.Add("Write results to the Point Full Descriptions");
                L15.Add("Write results to the Point Elevations");
                L15.Add("Take into Slopes to Calculations");
                L15.Add("Constant Slope");
                //Hesaplamalar
                L16.Add("Calculations");
                // English calculation menu texts, ending with the same "***" entry at L16[10].
                L16.Add("BENCHMARK CALCULATIONS");
                L16.Add("Traverse Management");
                L16.Add("Bounded Benchmark Calculation");
                L16.Add("Closed Benchmark Calculation");
                L16.Add("Open Benchmark Calculation");
                L16.Add("LEVELLING CALCULATIONS");
                L16.Add("Geometric Levelling Calculations");
                L16.Add("Trigonometric  Levelling Calculations");
                L16.Add("Levelling Management");
                L16.Add("***");
                //Dayalı Poligon
                L17.Add("Bounded Benchmark Calculation");
                // English traverse texts; column headers pair by index with the Turkish L17
                // entries.
                L17.Add("Check and Calculate Coordinates");
                L17.Add("P.N");
                L17.Add("Y");
                L17.Add("X");
                L17.Add("Angle");
                L17.Add("Agle Edit");
                L17.Add("Distance");
                L17.Add("Bearing");
                L17.Add("ΔY");
                L17.Add("ΔX");
                L17.Add("ΔY Edit");
                L17.Add("ΔX Edit");
                L17.Add("NewY");
                L17.Add("NewX");
                L17.Add("Paste");
                L17.Add("Produce New Calculated Points");
                L17.Add("Draw Table");
                //Geometrik Nivelman
                L18.Add("Geometric Levelling Operations");
                // English levelling texts, L18[1] through L18[15].
                L18.Add("First Point");
                L18.Add("Second Point");
                L18.Add("Δ Going");
                L18.Add("Δ Back");
                L18.Add("Difference");
                L18.Add("Δ Avr.");
                L18.Add("Levelling Distance");
                L18.Add("Correction");
                L18.Add("Corrected Δh");
                L18.Add("Route Start-End");
                L18.Add("Route Start-End Elevation");
                L18.Add("Elevation");
                L18.Add("Paste");
                L18.Add("Distribution of Difference Depending On Distances");
                L18.Add("CALCULATE");
                //Rasat Yönetimi
                L19.Add("Rasat");
                // English observation texts; L19[0] "Rasat" above is shared by both blocks.
                L19.Add("Station ID");
                L19.Add("Point ID");
                L19.Add("Horz Ang.");
                L19.Add("Vert Ang.");
                L19.Add("Slope Dist.");
                L19.Add("Horz Dist.");
                L19.Add("Ref.Dh.");
                L19.Add("Inst.Dh.");
                L19.Add("Easting(m)");
                L19.Add("Northing(m)");
                L19.Add("Height(m)");
                L19.Add("AtmsphrcPpm.");
                L19.Add("PrsmType");
                L19.Add("PrsmConst");
                L19.Add("EDMType");
                L19.Add("ATR");
                L19.Add("Paste");
                L19.Add("Check And Do Reductions");
                L19.Add("Use Horizontal Distances on the Table");
                L19.Add("Calculate the Horizontal Distances");
                L19.Add("Draw Table");
                L19.Add("Rasat Table");
                L19.Add("Station ID");
                L19.Add("Point ID");
                L19.Add("Avrg. Horzontal Angle");
                L19.Add("Avrg. Vertical Angle");
                L19.Add("Avrg. Horizontal Mesafe");
                L19.Add("Avrg. Dh");
                //Profil Çizdir
                L20.Add("Drawing Profile");
                // English profile drawing texts from L20[1].
                L20.Add("Choose an Alignment");
                L20.Add("Profile View Style");
                L20.Add("Choose Profile Band Style");
                L20.Add("DRAW PROFILE");
                L20.Add("Draw Whole Profile");
                L20.Add("Split the Profile with given Distance");
                L20.Add("Split the Profile in to given Equal Pieces");
                L20.Add("Split the Profile by given Table");
                L20.Add("Interval Distance (m.)");
                L20.Add("Count of Equal Parts");
                L20.Add("Distance Between Profiles");
                L20.Add("Distance of Overlay");
                L20.Add("Profile Parts Name");
                L20.Add("Profile Part");
                L20.Add("Profile Source Transmitter");
                L20.Add("Start Station");
                L20.Add("End Station");
                L20.Add("End Station Must be Higher than Starting Station.");
                L20.Add("Start Station Must be Higher than or Equal to the previous row's Start Station.");
                L20.Add("Click the location to Insert the Profile View ");
                L20.Add("Columns of the table Must can't be Empty.");
                // L20[22], padded with spaces on both sides like the Turkish entry at the same
                // index.
                L20.Add(" must be or ");
                L20.Add(" must be.");
                L20.Add("Select the Profile View to Copy its Source Contents: ");
                L20.Add("Selected object is not a Profile View.");
                L20.Add("Select the Profile Views to Paste Copied Source Contents: ");
                L20.Add("Number of Bands are not Matching. ");
                //GİRİŞ
                L21.Add("Login");
                // English login texts; "Login" above is L21[0].
                L21.Add("Connecting..");
                L21.Add("MAIN PAGE");
                L21.Add("ACTIVATION FORM");
                L21.Add("LICENSE STORE");
                //Kullanıcı Güncelle xAndReg
                L21.Add("Record exist. Please Contact for confirmation of activation via Whatsaap: 0500 000 00 00 or: support@contact.example");
                L21.Add("User information not found.");

            }



            // Reached for both languages; there is no path that returns false.
            return true;
        }

        /// <summary>
        /// Returns its local string without reading language, the section lists or any file.
        /// </summary>
        public string dilTXT()
        {
            string dilTXT = "";



            return dilTXT;


        }
    }

}
