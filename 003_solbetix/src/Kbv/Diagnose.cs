/*
 * Holds one diagnosis catalogue entry: its code, its label, billing and reporting flags, and
 * limits by sex, age and medical specialty. AltersFehler leaves the age comparison itself to the
 * two Altersgrenze objects and only picks the message. Clone builds a copy whose age limits and
 * lists can be changed without affecting the original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace solbetix.Kbv
{
    public class Diagnose : ICloneable
    { 
        private string bezeichnung;
        
        public string Code { get; set; }
        public string BezeichnungLower { get; private set; }
        public string Bezeichnung {
            get { return bezeichnung; }
            set {
                bezeichnung = value;
                // Lower-casing uses the thread's current culture at the moment of assignment, so
                // BezeichnungLower depends on that culture. A null label throws here, because
                // ToLower is called on it.
                BezeichnungLower = bezeichnung.ToLower(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Any other input, such as "23" or "23.2", falls to
        /// the default, which embeds the raw value: "5" gives "Unbekannte Arztgruppe (5)", and null
        /// gives empty parentheses.
        /// </summary>
        public static string ArztgruppeToString(string arztGruppe)
        {
            switch (arztGruppe)
            {
                case "3":
                    return "Hausarzt";
                case "6":
                    return "Augenarzt";
                case "8":
                    return "Frauenarzt";
                case "9":
                    return "HNO -Arzt";
                case "10":
                    return "Hautarzt";
                case "16":
                    return "Neurologe";
                case "21":
                    return "Ärztlicher Psychotherapeut";
                case "23.1":
                    return "Psychologischer Psychotherapeut";
                case "26":
                    return "Urologe";
                default:
                    return "Unbekannte Arztgruppe (" + arztGruppe + ")";
            }
        }

        public bool Abrechenbar { get; set; }
        public string Notationskennzeichen { get; set; }
        public bool IstPrimärCode { get; set; }
        public bool AusThesaurus { get; set; }

        public Geschlecht Geschlechtsbezug { get; set; }
        public string GeschlechtsbezugFehlerArt { get; set; }
        public IEnumerable<string> ArztGruppen { get; set; }

        public Altersgrenze UntereAltersgrenze { get; set; }
        public Altersgrenze ObereAltersgrenze { get; set; }

        public bool KrankheitSelten { get; set; }
        public bool IfsgMeldepflicht { get; set; }
        public bool IfsgAbrBesonderheit { get; set; }

        public string AltersbezugFehlerArt { get; set; }

        public bool KeineDauerdiagnose { get; set; }
        
        public IEnumerable<int> Verschlüsselungsanleitungen { get; set; }

        public bool AltersFehler(DateTime geburtsDatum, DateTime refDatum, out string text)
        {
            // Only the exact value "m" selects the strict wording. Null or any other value gives
            // the "überwiegend" wording, and the same choice is repeated for the upper limit.
            var fehlerText = AltersbezugFehlerArt == "m" ? "Bitte Kodierung überprüfen: Diese Diagnose hat eine untere Altersgrenze von " :
                 "Bitte Kodierung überprüfen: Diagnose gilt überwiegend für Patienten ab einem Alter von ";

            // The lower limit is tested first, so when both limits are violated only the lower one
            // is reported. The limit is appended through its string conversion.
            if ((UntereAltersgrenze != null) && UntereAltersgrenze.IstUnter(geburtsDatum, refDatum))
            {
                text = fehlerText + UntereAltersgrenze;
                return true;
            }

            fehlerText = AltersbezugFehlerArt == "m" ? "Bitte Kodierung überprüfen: Diese Diagnose hat eine obere Altersgrenze von " :
                "Bitte Kodierung überprüfen: Diagnose gilt überwiegend für Patienten bis zu einem Alter von ";

            if ((ObereAltersgrenze != null) && ObereAltersgrenze.IstÜber(geburtsDatum, refDatum))
            {
                text = fehlerText + ObereAltersgrenze;
                return true;
            }

            text = null;
            return false;
        }
        
        /// <summary>
        /// Searches Bezeichnung rather than BezeichnungLower, with a culture-sensitive but
        /// case-sensitive comparison, so "Grippe" does not match "grippe". A null Bezeichnung
        /// throws.
        /// </summary>
        public bool EnthältText(string text)
        {
            return Bezeichnung.Contains(text, StringComparison.CurrentCulture);
        }

        public object Clone()
        {
            var c = new Diagnose();
            
            c.UntereAltersgrenze = (Altersgrenze)UntereAltersgrenze?.Clone();
            c.ObereAltersgrenze = (Altersgrenze) ObereAltersgrenze?.Clone();
            c.AltersbezugFehlerArt = AltersbezugFehlerArt;
            // Assigning through the setter recomputes BezeichnungLower under the culture current
            // at clone time. It throws if the source has no Bezeichnung.
            c.Bezeichnung = Bezeichnung;
            c.Code = Code;
            c.GeschlechtsbezugFehlerArt = GeschlechtsbezugFehlerArt;
            c.Geschlechtsbezug = Geschlechtsbezug;
            c.Notationskennzeichen = Notationskennzeichen;
            c.IstPrimärCode = IstPrimärCode;
            c.Abrechenbar = Abrechenbar;
            c.AusThesaurus = AusThesaurus;
            c.IfsgMeldepflicht = IfsgMeldepflicht;
            c.KrankheitSelten = KrankheitSelten;
            c.IfsgAbrBesonderheit = IfsgAbrBesonderheit;
            c.KeineDauerdiagnose = KeineDauerdiagnose;
            
            if (Verschlüsselungsanleitungen != null)
            {
                // A new list keeps changes to the copy's sequence away from the original. A null
                // source sequence stays null in the copy.
                c.Verschlüsselungsanleitungen = new List<int>(Verschlüsselungsanleitungen);
            }

            if (ArztGruppen != null)
            {
                c.ArztGruppen = new List<string>(ArztGruppen);
            }

            return c;
        }
    }
}
