/*
 * Looks up the point user-defined property that station values are written to: it scans the active
 * Civil document's point UDP classifications for one exact classification name, then that
 * classification's UDPs for one exact property name. A match that is not an enumeration UDP
 * throws, and so does finding no match. Callers therefore get a non-null result or an exception.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;

namespace _valmeTia
{
    public static class CogoUdpResolver
    {
        public static UDPEnumeration GetUdpEnum()
        {
            CivilDocument civilDoc = CivilApplication.ActiveDocument;

            foreach (UDPClassification classification in civilDoc.PointUDPClassifications)
            {
                // Name comparisons are ordinal and case-sensitive; the first matching
                // classification and property win.
                if (classification.Name != "PELNEVIO_Cogo")
                    continue;

                foreach (UDP udp in classification.UDPs)
                {
                    if (udp.Name == "1E1StationData")
                    {
                        UDPEnumeration enumUdp =
                            udp as UDPEnumeration;

                        if (enumUdp == null)
                            throw new Exception(
                                "UDP Enumeration olmalı!");

                        // BURADA DEFINITION'I
                        // HİÇ DÜZENLEMİYORUZ

                        return enumUdp;
                    }
                }
            }

            throw new Exception(
                "UDP bulunamadı!");
        }
    }
}
