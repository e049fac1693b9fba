/*
 * Pairs each province name with an integer central meridian and supplies a fixed default list of
 * these pairs. Objects cannot change after construction because the setters are private. ToString
 * returns the name, so a list shows provinces by name. Every value in the default list is a
 * multiple of 3 from 27 to 45.
 */
using System.Collections.Generic;

namespace _valmeTia
{
    /// <summary>
    /// A name and meridian pair; the constructor accepts any name, including null, and any integer
    /// without checks.
    /// </summary>
    public sealed class ProvinceMeridianInfo
    {
        public string Name { get; private set; }
        /// <summary>
        /// An integer, so only whole numbers fit. It converts implicitly to the double that
        /// OneE1CoordinateSystemBuilder.Build takes.
        /// </summary>
        public int CentralMeridian { get; private set; }

        /// <summary>
        /// Stores the arguments exactly as given, with no trimming or range check, so code
        /// comparing names must match the exact spelling.
        /// </summary>
        public ProvinceMeridianInfo(string name, int centralMeridian)
        {
            Name = name;
            CentralMeridian = centralMeridian;
        }

        /// <summary>
        /// Returns Name as stored, which is null if the constructor received null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Builds a new list on every call, so a caller can add, remove or reorder entries without
        /// affecting the list another caller receives.
        /// </summary>
        public static List<ProvinceMeridianInfo> CreateDefaultList()
        {
            return new List<ProvinceMeridianInfo>
            {
                new ProvinceMeridianInfo("Adana", 36),
                new ProvinceMeridianInfo("Adıyaman", 39),
                new ProvinceMeridianInfo("Afyonkarahisar", 30),
                new ProvinceMeridianInfo("Ağrı", 42),
                new ProvinceMeridianInfo("Aksaray", 33),
                new ProvinceMeridianInfo("Amasya", 36),
                new ProvinceMeridianInfo("Ankara", 33),
                new ProvinceMeridianInfo("Antalya", 30),
                new ProvinceMeridianInfo("Ardahan", 42),
                new ProvinceMeridianInfo("Artvin", 42),
                new ProvinceMeridianInfo("Aydın", 27),
                new ProvinceMeridianInfo("Balıkesir", 27),
                new ProvinceMeridianInfo("Bartın", 33),
                new ProvinceMeridianInfo("Batman", 42),
                new ProvinceMeridianInfo("Bayburt", 39),
                new ProvinceMeridianInfo("Bilecik", 30),
                new ProvinceMeridianInfo("Bingöl", 39),
                new ProvinceMeridianInfo("Bitlis", 42),
                new ProvinceMeridianInfo("Bolu", 33),
                new ProvinceMeridianInfo("Burdur", 30),
                new ProvinceMeridianInfo("Bursa", 30),
                new ProvinceMeridianInfo("Çanakkale", 27),
                new ProvinceMeridianInfo("Çankırı", 33),
                new ProvinceMeridianInfo("Çorum", 36),
                new ProvinceMeridianInfo("Denizli", 30),
                new ProvinceMeridianInfo("Diyarbakır", 39),
                new ProvinceMeridianInfo("Düzce", 30),
                new ProvinceMeridianInfo("Edirne", 27),
                new ProvinceMeridianInfo("Elazığ", 39),
                new ProvinceMeridianInfo("Erzincan", 39),
                new ProvinceMeridianInfo("Erzurum", 42),
                new ProvinceMeridianInfo("Eskişehir", 30),
                new ProvinceMeridianInfo("Gaziantep", 36),
                new ProvinceMeridianInfo("Giresun", 39),
                new ProvinceMeridianInfo("Gümüşhane", 39),
                new ProvinceMeridianInfo("Hakkâri", 45),
                new ProvinceMeridianInfo("Hatay", 36),
                new ProvinceMeridianInfo("Iğdır", 45),
                new ProvinceMeridianInfo("Isparta", 30),
                new ProvinceMeridianInfo("İstanbul", 30),
                new ProvinceMeridianInfo("İzmir", 27),
                new ProvinceMeridianInfo("Kahramanmaraş", 36),
                new ProvinceMeridianInfo("Karabük", 33),
                new ProvinceMeridianInfo("Karaman", 33),
                new ProvinceMeridianInfo("Kars", 42),
                new ProvinceMeridianInfo("Kastamonu", 33),
                new ProvinceMeridianInfo("Kayseri", 36),
                new ProvinceMeridianInfo("Kırıkkale", 33),
                new ProvinceMeridianInfo("Kırklareli", 27),
                new ProvinceMeridianInfo("Kırşehir", 33),
                new ProvinceMeridianInfo("Kilis", 36),
                new ProvinceMeridianInfo("Kocaeli", 30),
                new ProvinceMeridianInfo("Konya", 33),
                new ProvinceMeridianInfo("Kütahya", 30),
                new ProvinceMeridianInfo("Malatya", 39),
                new ProvinceMeridianInfo("Manisa", 27),
                new ProvinceMeridianInfo("Mardin", 42),
                new ProvinceMeridianInfo("Mersin", 36),
                new ProvinceMeridianInfo("Muğla", 27),
                new ProvinceMeridianInfo("Muş", 42),
                new ProvinceMeridianInfo("Nevşehir", 36),
                new ProvinceMeridianInfo("Niğde", 36),
                new ProvinceMeridianInfo("Ordu", 39),
                new ProvinceMeridianInfo("Osmaniye", 36),
                new ProvinceMeridianInfo("Rize", 42),
                new ProvinceMeridianInfo("Sakarya", 30),
                new ProvinceMeridianInfo("Samsun", 36),
                new ProvinceMeridianInfo("Siirt", 42),
                new ProvinceMeridianInfo("Sinop", 36),
                new ProvinceMeridianInfo("Sivas", 36),
                new ProvinceMeridianInfo("Şanlıurfa", 39),
                new ProvinceMeridianInfo("Şırnak", 42),
                new ProvinceMeridianInfo("Tekirdağ", 27),
                new ProvinceMeridianInfo("Tokat", 36),
                new ProvinceMeridianInfo("Trabzon", 39),
                new ProvinceMeridianInfo("Tunceli", 39),
                new ProvinceMeridianInfo("Uşak", 30),
                new ProvinceMeridianInfo("Van", 42),
                new ProvinceMeridianInfo("Yalova", 30),
                new ProvinceMeridianInfo("Yozgat", 36),
                new ProvinceMeridianInfo("Zonguldak", 33)
            };
        }
    }
}
