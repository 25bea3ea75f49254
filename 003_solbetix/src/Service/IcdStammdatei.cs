/*
 * Loads one year's ICD-10 master file, an XML document, into memory and answers code lookups and
 * code or text searches over it. Initialize must run before any lookup or search: it reads every
 * filled diagnose element below the body element, maps it to a Diagnose, and adds one extra entry
 * per thesaurus synonym. Base entries go both into diagnoseDictionary, keyed by code, and into the
 * Diagnosen list. Synonyms go only into the list, so GetDiagnose returns base entries while both
 * searches see synonyms too. The static helper oe does every element and attribute read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using solbetix.Kbv;

namespace solbetix.Service
{
    public class IcdStammdatei : IService
    {
        /// <summary>
        /// Namespace of the ICD content elements; oe prefixes every path step with it.
        /// </summary>
        private static readonly XNamespace xmlns = XNamespace.Get("urn:ehd/icd/001");
        /// <summary>
        /// Namespace of the enclosing body element only.
        /// </summary>
        private static readonly XNamespace ehd = XNamespace.Get("urn:ehd/001");
        private readonly string datei;
        /// <summary>
        /// Filled only with base entries; a second entry with the same code makes Dictionary.Add
        /// throw and aborts the load.
        /// </summary>
        private readonly Dictionary<string, Diagnose> diagnoseDictionary = new Dictionary<string, Diagnose>();
        private readonly int jahr;

        public IcdStammdatei(string datei, int jahr)
        {
            this.datei = datei;
            this.jahr = jahr;
        }

        #region IService-Member

        public void Initialize(IProgress<int> callback)
        {
            Loading = true;
            var diagnosen = new List<Diagnose>();

            using (var stream = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var doc = XDocument.Load(stream);
                if (doc.Root == null)
                {
                    throw new Exception("invalid xml file");
                }

                var body = doc.Root.Element(ehd + "body");
                if (body == null)
                {
                    throw new Exception("invalid xml file: body not found");
                }

                // Descendants finds diagnose elements at any depth below body, not just direct
                // children.
                foreach (var ele in body.Descendants(xmlns + "diagnose"))
                {
                    // Entries whose key number is not marked as filled ("j") are skipped entirely
                    // and reach neither collection.
                    if (oe(ele, "schlüsselnummer_mit_inhalt_belegt") != "j")
                    {
                        continue;
                    }

                    //Create base entry
                    var item = new Diagnose();
                    item.Abrechenbar = oe(ele, "abrechenbar") == "j";
                    item.Code = oe(ele, "icd_code");
                    item.Bezeichnung = oe(ele, "bezeichnung");
                    item.Notationskennzeichen = oe(ele, "notationskennzeichen");
                    // Only the notation marks "*" and "!" make a code non-primary; an empty or
                    // missing mark counts as primary.
                    item.IstPrimärCode = item.Notationskennzeichen != "*" && item.Notationskennzeichen != "!";
                    item.KrankheitSelten = oe(ele, "krankheit_in_mitteleuropa_sehr_selten") == "j";
                    item.IfsgMeldepflicht = oe(ele, "infektionsschutzgesetz_meldepflicht") == "j";
                    item.IfsgAbrBesonderheit = oe(ele, "infektionsschutzgesetz_abrechnungsbesonderheit") == "j";

                    var s = oe(ele, "geschlechtsbezug");
                    // Matching ignores case, so "M" and "m" both map to Männlich; an empty value
                    // falls to Unbekannt.
                    item.Geschlechtsbezug = s.ToLowerInvariant() switch
                    {
                        "m" => Geschlecht.Männlich,
                        "w" => Geschlecht.Weiblich,
                        _ => Geschlecht.Unbekannt
                    };

                    item.GeschlechtsbezugFehlerArt = oe(ele, "geschlechtsbezug_fehlerart");

                    //Untere Altersgrenze
                    var uAltersgrenzeEle = ele.Element(xmlns + "untere_altersgrenze");
                    if (uAltersgrenzeEle != null)
                    {
                        // A null path makes oe read the attribute straight from this element: the
                        // value from "V" and the unit from "U".
                        var wert = oe(uAltersgrenzeEle, null);
                        var einheit = oe(uAltersgrenzeEle, null, "U");
                        // "0 Tag" means no lower limit and is dropped; any other limit is kept.
                        // If it is kept, int.Parse throws on an empty or non-numeric value.
                        if (wert != "0" || einheit != "Tag")
                        {
                            item.UntereAltersgrenze = new Altersgrenze
                            {
                                Wert = int.Parse(wert),
                                Einheit = einheit switch
                                {
                                    "Tag" => Altersgrenze.ZeitEinheit.Tag,
                                    "Jahr" => Altersgrenze.ZeitEinheit.Jahr,
                                    _ => Altersgrenze.ZeitEinheit.Unbekannt
                                }
                            };
                        }
                    }

                    //Obere Altersgrenze
                    var oAltersgrenzeEle = ele.Element(xmlns + "obere_altersgrenze");
                    if (oAltersgrenzeEle != null)
                    {
                        var wert = oe(oAltersgrenzeEle, null);
                        // Unlike the lower limit, the unit is read directly and may be null, which
                        // the switch maps to Unbekannt.
                        var einheit = oAltersgrenzeEle.Attribute("U")?.Value;
                        // "124 Jahr" means no upper limit and is dropped; any other limit, for
                        // example 17 Jahr, is kept.
                        if (wert != "124" || einheit != "Jahr")
                        {
                            item.ObereAltersgrenze = new Altersgrenze
                            {
                                Wert = int.Parse(wert),
                                Einheit = einheit switch
                                {
                                    "Tag" => Altersgrenze.ZeitEinheit.Tag,
                                    "Jahr" => Altersgrenze.ZeitEinheit.Jahr,
                                    _ => Altersgrenze.ZeitEinheit.Unbekannt
                                }
                            };
                        }
                    }

                    //Altersbezug
                    if (oAltersgrenzeEle != null || uAltersgrenzeEle != null)
                    {
                        item.AltersbezugFehlerArt = oe(ele, "altersbezug_fehlerart");
                    }

                    // The entry is stored by reference here, so the coding-guide numbers and the
                    // permanent-diagnosis flag set below still reach the stored object.
                    diagnosen.Add(item);
                    diagnoseDictionary.Add(item.Code, item);

                    //Verschluesselungsanleitungen
                    var vaListeEle = ele.Element(xmlns + "verschluesselungsanleitung_liste");
                    var vaListe = vaListeEle?.Elements(xmlns + "verschluesselungsanleitung_ref").ToList();

                    // Property pattern: true only when the list element exists and has at least
                    // one ref, so an empty list leaves Verschlüsselungsanleitungen unset.
                    if (vaListe is {Count: > 0})
                    {
                        var listeNummern = new List<int>();

                        foreach (var vaEle in vaListe)
                        {
                            if (int.TryParse(oe(vaEle, null), out var nr))
                            {
                                listeNummern.Add(nr);
                            }
                            else
                            {
                                // One non-numeric ref aborts the whole load, not just this entry.
                                throw new Exception("verschluesselungsanleitung_ref ist nicht numerisch");
                            }
                        }

                        item.Verschlüsselungsanleitungen = listeNummern;
                    }

                    //Keine Dauerdiagnose
                    var keineDauerDiaEle = ele.Element(xmlns + "keine_dauerdiagnose");

                    // Only the exact value "1" sets the flag; any other value, or a missing
                    // element, leaves it at its default.
                    if (keineDauerDiaEle != null && oe(keineDauerDiaEle, null) == "1")
                    {
                        item.KeineDauerdiagnose = true;
                    }

                    //Thesaurus als neue Diagnose-Entries
                    var thesaurus = ele.Element(xmlns + "diagnosethesaurus_liste")?.Elements(xmlns + "diagnosethesaurus");
                    if (thesaurus != null)
                    {
                        foreach (var tele in thesaurus)
                        {
                            // Each synonym is cloned from the base entry, so it carries only its
                            // own arztgruppen list. The base entry itself stays unchanged.
                            var synonym = (Diagnose) item.Clone();
                            // A synonym without a "V" attribute gets a null Bezeichnung.
                            synonym.Bezeichnung = tele.Attribute("V")?.Value;
                            synonym.AusThesaurus = true;

                            var arztgruppenEle = tele.Element(xmlns + "arztgruppen_liste");
                            if (arztgruppenEle != null)
                            {
                                var arztgruppen = new List<string>();
                                arztgruppenEle.Elements(xmlns + "arztgruppe").ToList()
                                    .ForEach(x => arztgruppen.Add(oe(x)));
                                synonym.ArztGruppen = arztgruppen;
                            }

                            diagnosen.Add(synonym);
                        }
                    }
                }
            }

            // Diagnosen is assigned only after the whole file has been read, so it stays at its
            // previous value until then.
            Diagnosen = diagnosen;

            Loading = false;
            Loaded = true;
        }

        #endregion IService-Member

        /// <summary>
        /// Returns null for unknown codes and for codes that exist only as thesaurus synonyms. A
        /// null code makes TryGetValue throw.
        /// </summary>
        public Diagnose? GetDiagnose(string code)
        {
            return diagnoseDictionary.TryGetValue(code, out var d) ? d : null;
        }

        public IList<Diagnose> SucheIcdCode(string suchtext)
        {
            // The input is upper-cased before the prefix test, so "j45" matches codes starting
            // with "J45". Only billable entries are returned. PLINQ without AsOrdered does not
            // keep file order.
            var suchtextUpper = suchtext.ToUpper();

            return Diagnosen.AsParallel()
                .Where(d => d.Abrechenbar && d.Code.StartsWith(suchtextUpper))
                .ToList();
        }

        public IList<Diagnose> SucheIcdText(string suchtext)
        {
            // Lower-cased with the current culture and split on spaces. Only the first three words
            // count, and each must appear somewhere in the lower-case designation, in any order.
            // For example, "akute bronchitis" gives wort1 "akute", wort2 "bronchitis" and wort3
            // null. An empty or all-space text leaves no words, and First then throws.
            var suchwoerter = suchtext.ToLower(System.Globalization.CultureInfo.CurrentCulture)
                .Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);

            var wort1 = suchwoerter.First();
            var wort2 = suchwoerter.Length > 1 ? suchwoerter[1] : null;
            var wort3 = suchwoerter.Length > 2 ? suchwoerter[2] : null;

            var query = Diagnosen.AsParallel().Where(d =>
            {
                if (d.Abrechenbar && d.BezeichnungLower.Contains(wort1))
                {
                    if (wort2 == null || d.BezeichnungLower.Contains(wort2))
                    {
                        return wort3 == null || d.BezeichnungLower.Contains(wort3);
                    }
                }

                return false;
            });
            // Take(300) caps the result, but on an unordered parallel query which 300 matches come
            // back can vary between calls.
            return query.Take(300).ToList();
        }

        #region IService-Member

        public string GetServiceId()
        {
            return "KBVICD" + jahr;
        }

        public string GetServiceName()
        {
            return "ICD-10-Stammdatei " + jahr;
        }

        /// <summary>
        /// Files for any year other than the current one are marked for deferred loading.
        /// </summary>
        public bool DelayLoading => jahr != DateTime.Today.Year;

        public bool Loaded { get; private set; }

        public bool Loading { get; private set; }


        public IEnumerable<Diagnose> Diagnosen { get; private set; }

        #endregion

        /// <summary>
        /// Follows a '/'-separated path of child elements in the ICD namespace, then returns the
        /// named attribute. For example, path "icd_code" reads the "V" attribute of the icd_code
        /// child. A missing element at any step, or a missing attribute, yields an empty string,
        /// never null.
        /// </summary>
        internal static string oe(XElement ele, string? path = null, string attributeName = "V")
        {
            var e = ele;

            if (!string.IsNullOrEmpty(path))
            {
                foreach (var t in path.Split('/'))
                {
                    e = e?.Element(xmlns + t);
                }
            }

            if (e == null) return string.Empty;

            return e.Attribute((XName) attributeName)?.Value ?? string.Empty;
        }
    }
}
