using System.Collections.Generic;
using System.IO;
using System.Text;
using solbetix.Model;

namespace solbetix.Gdt
{
    /// <summary>
    /// Patient and insurer data of a GDT record that the practice system hands over, taken like a
    /// card read, with the record's treatment diagnoses (fields 6001/6003/6004) and chronic
    /// diagnoses (3673/3674/3675).
    /// </summary>
    public class GdtKostenträger : Kostenträger
    {
        public class GdtDiagnose
        {
            public string Code { get; set; }
            public string Qualifizierung { get; set; }
            public string Lokalisation { get; set; }
        }

        private readonly List<GdtDiagnose> abrechDiagnosen = new();
        private readonly List<GdtDiagnose> dauerdiagnosen = new();

        /// <summary>
        /// Patient number the practice system uses (field 3000); 0 if it sent none.
        /// </summary>
        public int PatNr { get; private set; }

        public IEnumerable<GdtDiagnose> AbrechDiagnosen => abrechDiagnosen;

        public IEnumerable<GdtDiagnose> Dauerdiagnosen => dauerdiagnosen;

        /// <summary>
        /// Reads a GDT file: each line is a three-digit length, a four-digit field id and the
        /// content. Unknown fields are skipped; certainty and side belong to the diagnosis code
        /// before them.
        /// </summary>
        public static GdtKostenträger Lade(string datei, Encoding zeichensatz)
        {
            var kt = new GdtKostenträger { ErstelltAm = IntDate.Today };
            GdtDiagnose diagnose = null;
            foreach (var zeile in File.ReadAllLines(datei, zeichensatz))
            {
                if (zeile.Length < 7) continue;
                var inhalt = zeile.Substring(7).Trim();
                switch (zeile.Substring(3, 4))
                {
                    case "3000": kt.PatNr = int.TryParse(inhalt, out var patNr) ? patNr : 0; break;
                    case "3100": kt.Namenszusatz = inhalt; break;
                    case "3101": kt.Nachname = inhalt; break;
                    case "3102": kt.Vorname = inhalt; break;
                    case "3103": kt.Geburtsdatum = Datum(inhalt); break;
                    case "3104": kt.Titel = inhalt; break;
                    case "3105": kt.VersNummer = inhalt; break;
                    case "3106":
                        // "PLZ Ort" in one field (GDT 2.1)
                        var teile = inhalt.Split(' ', 2);
                        if (teile.Length == 2 && int.TryParse(teile[0], out _)) { kt.Plz = teile[0]; kt.Ort = teile[1]; }
                        else kt.Ort = inhalt;
                        break;
                    case "3107": kt.Strasse = inhalt; break;
                    case "3108": kt.VersArt = inhalt; break;
                    // 1, 2, 3 or the letter
                    case "3110": kt.Geschlecht = inhalt switch { "1" => "M", "2" => "W", "3" => "D", _ => inhalt.ToUpperInvariant() }; break;
                    case "3112": kt.Plz = inhalt; break;
                    case "3113": kt.Ort = inhalt; break;
                    case "3120": kt.Vorsatzwort = inhalt; break;
                    case "4104": kt.Vknr = inhalt; break;
                    case "4109": kt.LetztesEinleseDatum = Datum(inhalt); break;
                    case "4110": kt.VersSchutzEnde = Datum(inhalt); break;
                    case "4111": kt.KassenNummer = inhalt; break;
                    case "4134": kt.KassenName = inhalt; break;
                    case "6001": kt.abrechDiagnosen.Add(diagnose = new GdtDiagnose { Code = inhalt }); break;
                    case "3673": kt.dauerdiagnosen.Add(diagnose = new GdtDiagnose { Code = inhalt }); break;
                    case "6003":
                    case "3674":
                        if (diagnose != null) diagnose.Qualifizierung = inhalt;
                        break;
                    case "6004":
                    case "3675":
                        if (diagnose != null) diagnose.Lokalisation = inhalt;
                        break;
                }
            }
            return kt;
        }

        /// <summary>
        /// TTMMJJJJ; anything else gives Null.
        /// </summary>
        private static IntDate Datum(string text)
        {
            if (text.Length != 8 || !int.TryParse(text, out _)) return IntDate.Null;
            var datum = new IntDate(int.Parse(text.Substring(4)), int.Parse(text.Substring(2, 2)), int.Parse(text.Substring(0, 2)));
            return datum.IsValid() ? datum : IntDate.Null;
        }
    }
}
