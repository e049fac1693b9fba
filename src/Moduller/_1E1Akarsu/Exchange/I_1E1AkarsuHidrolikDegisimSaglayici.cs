/*
 * Defines a contract exposing a name, a bool flag and a void method that takes a project and a
 * string.
 */
using _valmeTia.Moduller._1E1Akarsu.Domain.Project;

namespace _valmeTia.Moduller._1E1Akarsu.Exchange
{
    public interface I_1E1AkarsuHidrolikDegisimSaglayici
    {
        string Ad { get; }
        bool HariciUygulamaGerektirir { get; }
        void DisariAktar(_1E1AkarsuProjesi proje, string hedefKlasor);
    }
}
