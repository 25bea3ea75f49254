/*
 * Reads coding rules from an XML file into Regel objects and evaluates them against the diagnoses
 * held in a KodierRegelwerkPrüfKontext. Laden must run first: it appends one Regel per kodierregel
 * element to Regeln and translates each coded V attribute into enums, flags and string lists.
 * Pruefen then walks Regeln in file order and evaluates each rule's Bedingung and Prüfung through
 * Bedingung.IstErfüllt. That method matches the ICD codes in Werte against the context's
 * diagnoses, and an optional SubBedingung can narrow each match. Each rule that fires adds a
 * RegelVerstoss, carrying the rule's RegelKorrektur, to the context's Fehler list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace solbetix.Kbv
{
    public class KodierRegelwerk
    {
        /// <summary>
        /// Every element name below uses this namespace, so elements written without it are not
        /// found. The V attributes, by contrast, are read without a namespace.
        /// </summary>
        private static readonly string nsKrw = "urn:ehd/krw/001";

        private readonly XName nameBeschreibung = XName.Get("beschreibung", nsKrw);
        private readonly XName nameKurzBeschreibung = XName.Get("kurz_beschreibung", nsKrw);
        private readonly XName nameRegelkategorie = XName.Get("regelkategorie", nsKrw);
        private readonly XName nameRegelquelleListe = XName.Get("regelquelle_liste", nsKrw);
        private readonly XName nameRegelquelle = XName.Get("regelquelle", nsKrw);
        private readonly XName nameRegelThemaListe = XName.Get("regelthema_liste", nsKrw);
        private readonly XName nameRegelThema = XName.Get("regelthema", nsKrw);

        private readonly XName namePrüfung = XName.Get("pruefung", nsKrw);
        private readonly XName nameBezugsraum = XName.Get("bezugsraum", nsKrw);
        private readonly XName nameBedingung = XName.Get("bedingung", nsKrw);
        private readonly XName nameOperator = XName.Get("operator", nsKrw);
        private readonly XName nameExistenz = XName.Get("existenz", nsKrw);
        private readonly XName nameParameter = XName.Get("parameter", nsKrw);
        private readonly XName nameValue = XName.Get("value", nsKrw);
        private readonly XName nameValueListe = XName.Get("value_liste", nsKrw);
        private readonly XName nameSubBedingung = XName.Get("subbedingung", nsKrw);

        private readonly XName nameEchtzeitPruefungListe = XName.Get("echtzeitpruefung_liste", nsKrw);
        private readonly XName namePrüfgrundlageListe = XName.Get("pruefgrundlage_liste", nsKrw);

        private readonly XName nameFehlerbehandlung = XName.Get("fehlerbehandlung", nsKrw);

        private readonly XName nameKorrektur = XName.Get("korrektur", nsKrw);
        private readonly XName nameSubKorrektur = XName.Get("subkorrektur", nsKrw);
        private readonly XName nameHinweis = XName.Get("hinweis", nsKrw);
        private readonly XName nameVorschlag = XName.Get("vorschlag", nsKrw);
        private readonly XName nameRegel = XName.Get("regel", nsKrw);

        /// <summary>
        /// Filled only by Laden, which never clears it, so loading two files keeps the first file's
        /// rules and appends the second's.
        /// </summary>
        public List<Regel> Regeln = new List<Regel>();

        public Regel NeueRegel { get; set; }
        
        /// <summary>
        /// Compared with Bedingung.Parameter and SubBedingung.Parameter in IstErfüllt; the
        /// comparison is exact and case-sensitive.
        /// </summary>
        const string ParameterIcd = "ICD";
        const string ParameterDiagnoseSicherheit = "DS";
        const string ParameterLokalisation = "SL";
        
        public void Laden(string fileName)
        {
            var doc = XDocument.Load(fileName);

            // Descendants finds kodierregel elements at any depth, in document order, and that
            // order becomes the evaluation order in Pruefen.
            var elements = doc.Descendants(XName.Get("kodierregel", nsKrw));

            foreach (var krw in elements)
            {
                Regel regel = new Regel();
                // The rule is added before its fields are read. If a later step throws, this
                // partly filled rule and all earlier ones stay in Regeln.
                Regeln.Add(regel);

                // 01 Bezugsraum
                var krwBezugsraum = krw.Element(nameBezugsraum)?.Attribute("V")?.Value;

                // Only "7" and "21" are accepted. A missing element or V attribute yields null and
                // throws like any other value, which aborts the rest of the load.
                switch (krwBezugsraum)
                {
                    case "7":
                        regel.Bezugsraum = Bezugsraum.Behandlungsfall;
                        break;

                    case "21":
                        regel.Bezugsraum = Bezugsraum.Quartal;
                        break;

                    default:
                        throw new ArgumentException("Ungültiger Bezugsraum " + krwBezugsraum);
                }

                if (regel.Bezugsraum == Bezugsraum.Quartal)
                {
                    // This re-reads the same V attribute that chose the case, so with "21"
                    // BezugsraumQuartale becomes 21. For Behandlungsfall it keeps its default of
                    // 0.
                    regel.BezugsraumQuartale = Convert.ToInt32(krw.Element(nameBezugsraum)?.Attribute("V")?.Value);
                }

                // 02 Beschreibung
                regel.Beschreibung = krw.Element(nameBeschreibung)?.Attribute("V").Value ?? string.Empty;
                // Applies to Beschreibung as well. A missing element makes the whole chain null,
                // and the empty string is used. An element without a V attribute throws when Value
                // is read.
                regel.Kurzbeschreibung = krw.Element(nameKurzBeschreibung)?.Attribute("V").Value ?? string.Empty;

                var krwKategorie = krw.Element(nameRegelkategorie)?.Attribute("V")?.Value;

                // Like Bezugsraum, the category is mandatory: anything other than "1" or "3",
                // including a missing element, throws ArgumentException.
                switch (krwKategorie)
                {
                    case "1":
                        regel.Kategorie = RegelKategorie.Behandlungsfallbezogen;
                        break;

                    case "3":
                        regel.Kategorie = RegelKategorie.Quartalsübergreifend;
                        break;

                    default:
                        throw new ArgumentException("Unbekannte Regelkategorie: " + krwKategorie);
                }

                // 05 Regelthema
                var thml = new List<Regelthema>();
                // Themes from every regelquelle go into one flat list, each tagged with its
                // source. A rule without regelquelle_liste gets an empty list, never null.
                var qlst = krw.Element(nameRegelquelleListe)?.Elements(nameRegelquelle).ToList();

                if (qlst != null)
                {
                    foreach (var qle in qlst)
                    {
                        Regelquelle quelle;

                        // An unknown or missing source code throws, even when that source has no
                        // themes.
                        switch (qle.Attribute("V")?.Value)
                        {
                            case "1":
                                quelle = Regelquelle.Para295SgbV;
                                break;

                            case "2":
                                quelle = Regelquelle.Icd10Gm;
                                break;

                            default:
                                throw new ArgumentException("Unbekannte Regelquelle");

                        }

                        var xmlregelThemen = qle.Element(nameRegelThemaListe)?.Elements(nameRegelThema);

                        if (xmlregelThemen != null)
                        {
                            foreach (var trg in xmlregelThemen)
                            {
                                var regelthema = new Regelthema();
                                regelthema.Quelle = quelle;
                                // Int32.Parse throws on non-numeric text. A theme element without
                                // V throws before parsing.
                                regelthema.ThemaId = Int32.Parse(trg.Attribute("V").Value);
                                thml.Add(regelthema);
                            }
                        }
                    }
                }

                regel.Regelthemen = thml;

                // 09 Prüfzeitpunkt
                regel.Prüfzeitpunkt = Prüfzeitpunkt.Keiner;

                // Every child element is read, whatever its name, and each one adds a flag.
                // Unknown codes are ignored, repeats change nothing, and a missing list leaves
                // Keiner. For example, children "1" and "3" give BeiKodierung | Wählbar,
                // numerically 5.
                var pzerlst = krw.Element(nameEchtzeitPruefungListe);

                if (pzerlst != null)
                {
                    foreach (var pzer in pzerlst.Elements())
                    {
                        switch (pzer.Attribute("V")?.Value)
                        {
                            case "1":
                                regel.Prüfzeitpunkt |= Prüfzeitpunkt.BeiKodierung;
                                break;

                            case "2":
                                regel.Prüfzeitpunkt |= Prüfzeitpunkt.ZurAbrechnung;
                                break;

                            case "3":
                                regel.Prüfzeitpunkt |= Prüfzeitpunkt.Wählbar;
                                break;
                        }
                    }
                }

                // 10 Prüfgrundlage
                regel.Prüfgrundlage = Prüfgrundlage.Keine;

                // Built the same way as Prüfzeitpunkt: children "2" and "3" give Patientenstamm |
                // PatientenImQuartal, numerically 6.
                var pfglst = krw.Element(namePrüfgrundlageListe);

                if (pfglst != null)
                {
                    foreach (var pr in pfglst.Elements())
                    {
                        switch (pr.Attribute("V")?.Value)
                        {
                            case "1":
                                regel.Prüfgrundlage |= Prüfgrundlage.Einzelfall;
                                break;

                            case "2":
                                regel.Prüfgrundlage |= Prüfgrundlage.Patientenstamm;
                                break;

                            case "3":
                                regel.Prüfgrundlage |= Prüfgrundlage.PatientenImQuartal;
                                break;
                        }
                    }
                }

                // Prüfbedingung
                var bedng = krw.Element(nameBedingung);

                // Without a bedingung element, Bedingung stays null, and Pruefen treats that as
                // met.
                if (bedng != null)
                {
                    var bdng = new Bedingung();
                    regel.Bedingung = bdng;

                    bdng.Parameter = bedng.Element(nameParameter)?.Attribute("V")?.Value;
                    // Existenz is true only for the exact text "TRUE". The value "true" or a
                    // missing element gives false, which makes IstErfüllt test for absence.
                    bdng.Existenz = bedng.Element(nameExistenz)?.Attribute("V")?.Value == "TRUE";

                    // A missing or unrecognised operator defaults to Or, the same fallback used
                    // for the sub-condition and for the check below.
                    switch (bedng.Element(nameOperator)?.Attribute("V")?.Value)
                    {
                        case "AND":
                            bdng.Operator = LogischerOperator.And;
                            break;

                        case "OR":
                            bdng.Operator = LogischerOperator.Or;
                            break;

                        default:
                            bdng.Operator = LogischerOperator.Or;
                            break;
                    }

                    var bwrtelst = bedng.Element(nameValueListe);

                    if (bwrtelst != null)
                    {
                        var bwrtl = bwrtelst.Elements(nameValue).ToList();

                        // Werte is created only when at least one value element exists, so an
                        // empty or missing value list leaves Werte null.
                        if (bwrtl.Any())
                        {
                            bdng.Werte = new List<String>();

                            foreach (var wrte in bwrtl)
                            {
                                bdng.Werte.Add(wrte.Attribute("V").Value ?? String.Empty);
                            }
                        }
                    }

                    var subbedng = bedng.Element(nameSubBedingung);

                    if (subbedng != null)
                    {
                        // Sub-condition values are kept as read. A value element without V adds a
                        // null entry, and a missing value_liste leaves Werte null, which
                        // IstErfüllt treats as accepting any diagnosis.
                        var subBdng = bdng.SubBedingung = new SubBedingung()
                        {
                            Parameter = subbedng.Element(nameParameter)?.Attribute("V")?.Value,
                            Existenz = subbedng.Element(nameExistenz)?.Attribute("V")?.Value == "TRUE",
                            Werte = subbedng.Element(nameValueListe)?.Elements(nameValue).Select(x => x.Attribute("V")?.Value).ToList(),
                        };

                        switch (subbedng.Element(nameOperator)?.Attribute("V")?.Value)
                        {
                            case "AND":
                                subBdng.Operator = LogischerOperator.And;
                                break;

                            case "OR":
                                subBdng.Operator = LogischerOperator.Or;
                                break;

                            default:
                                subBdng.Operator = LogischerOperator.Or;
                                break;
                        }
                    }
                }

                // Prüfung
                var regelPruefung = krw.Element(namePrüfung);

                if (regelPruefung != null)
                {
                    // Parsed exactly like the condition, but into a Prüfung, which inherits its
                    // evaluation from Bedingung.
                    var pfung = regel.Prüfung = new Prüfung();

                    pfung.Parameter = regelPruefung.Element(nameParameter)?.Attribute("V")?.Value;
                    pfung.Existenz = regelPruefung.Element(nameExistenz)?.Attribute("V")?.Value == "TRUE";

                    switch (regelPruefung.Element(nameOperator)?.Attribute("V")?.Value)
                    {
                        case "AND":
                            pfung.Operator = LogischerOperator.And;
                            break;

                        case "OR":
                            pfung.Operator = LogischerOperator.Or;
                            break;

                        default:
                            pfung.Operator = LogischerOperator.Or;
                            break;
                    }

                    var pwrtelst = regelPruefung.Element(nameValueListe);

                    if (pwrtelst != null)
                    {
                        var pwrtl = pwrtelst.Elements(nameValue).ToList();

                        if (pwrtl.Any())
                        {
                            pfung.Werte = new List<String>();

                            foreach (var wrte in pwrtl)
                            {
                                pfung.Werte.Add(wrte.Attribute("V").Value ?? String.Empty);
                            }
                        }
                    }

                    var subPfung = regelPruefung.Element(nameSubBedingung);

                    if (subPfung != null)
                    {
                        var subBdng = pfung.SubBedingung = new SubBedingung()
                        {
                            Parameter = subPfung.Element(nameParameter)?.Attribute("V")?.Value,
                            Existenz = subPfung.Element(nameExistenz)?.Attribute("V")?.Value == "TRUE",
                            Werte = subPfung.Element(nameValueListe)?.Elements(nameValue).Select(x => x.Attribute("V")?.Value).ToList(),
                        };

                        switch (subPfung.Element(nameOperator)?.Attribute("V")?.Value)
                        {
                            case "AND":
                                subBdng.Operator = LogischerOperator.And;
                                break;

                            case "OR":
                                subBdng.Operator = LogischerOperator.Or;
                                break;

                            default:
                                subBdng.Operator = LogischerOperator.Or;
                                break;
                        }
                    }
                }

                // Fehler? -> Warnung? -> Hinweis
                var regelFehler = krw.Element(nameFehlerbehandlung);

                // FehlerBehandlung already exists from the Regel initializer, so its fields are
                // filled in place. Without a fehlerbehandlung element the rule keeps an empty
                // RegelKorrektur.
                if (regelFehler != null)
                {
                    regel.FehlerBehandlung.Hinweis = regelFehler.Element(nameHinweis)?.Attribute("V")?.Value;
                    regel.FehlerBehandlung.Vorschlag = regelFehler.Element(nameVorschlag)?.Attribute("V")?.Value;

                    var korrektur = regelFehler.Element(nameKorrektur);

                    if (korrektur != null)
                    {
                        regel.FehlerBehandlung.Parameter = korrektur.Element(nameParameter)?.Attribute("V")?.Value;

                        var regelaktn = korrektur.Element(nameRegel)?.Attribute("V")?.Value;

                        // Once a korrektur element exists, its regel action is mandatory: a
                        // missing or unknown value throws ArgumentOutOfRangeException.
                        switch (regelaktn)
                        {
                            case "ADD":
                                regel.FehlerBehandlung.Operation = RegelKorrektur.KorrekturOperation.Add;
                                break;

                            case "DELETE":
                                regel.FehlerBehandlung.Operation = RegelKorrektur.KorrekturOperation.Delete;
                                break;

                            case "REPLACE":
                                regel.FehlerBehandlung.Operation = RegelKorrektur.KorrekturOperation.Replace;
                                break;

                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        // For Delete, Werte stays null. For Add and Replace, a missing value_liste
                        // also leaves it null.
                        if (regel.FehlerBehandlung.Operation != RegelKorrektur.KorrekturOperation.Delete)
                        {
                            regel.FehlerBehandlung.Werte = korrektur.Element(nameValueListe)?.Elements(nameValue)?.Select(x => x.Attribute("V")?.Value)?.ToList();
                        }

                        var subkorrektur = korrektur.Element(nameSubKorrektur);

                        if (subkorrektur != null)
                        {
                            regel.FehlerBehandlung.SubParameter = subkorrektur.Element(nameParameter)?.Attribute("V")?.Value;
                            // Here value_liste is read without a null check, so a subkorrektur
                            // must contain one or Laden throws.
                            regel.FehlerBehandlung.SubWerte = subkorrektur.Element(nameValueListe).Elements(nameValue)
                                .Select(x => x.Attribute("V")?.Value).ToList();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The three result lists are cleared first, so results from an earlier run never mix in.
        /// A rule is broken when its condition and its check (each if it has one) both hold; each
        /// broken rule is added to Fehler with its error handling.
        /// </summary>
        public void Pruefen(KodierRegelwerkPrüfKontext context)
        {
            context.Hinweise.Clear();
            context.Warnungen.Clear();
            context.Fehler.Clear();

            foreach (var regel in Regeln)
            {
                // A null Bedingung makes the expression fall back to true, so a rule is skipped
                // only when it has a condition that evaluates to false.
                if (!(regel.Bedingung?.IstErfüllt(context) ?? true))
                {
                    continue;
                }

                if (regel.Prüfung?.IstErfüllt(context) ?? true)
                {
                    // Korrektur refers to the rule's own RegelKorrektur instance rather than a
                    // copy, so every violation of one rule shares it. Of the three lists, only
                    // Fehler is filled here.
                    context.Fehler.Add(new RegelVerstoss { Status = RegelVerstoss.FehlerArt.Fehler, Korrektur = regel.FehlerBehandlung });
                }
            }
        }

        /// <summary>
        /// One pair of source and theme number, read from regelquelle_liste; ThemaId is the parsed
        /// V value.
        /// </summary>
        public class Regelthema
        {
            public Regelquelle Quelle { get; set; }

            public int ThemaId { get; set; }
        }

        /// <summary>
        /// Narrows an ICD match by a further property of the matched diagnosis. Parameter selects
        /// which one: "DS" or "SL".
        /// </summary>
        public class SubBedingung
        {
            public String Parameter;
            public Boolean Existenz;

            public LogischerOperator Operator;

            public List<String> Werte;
        }
        /// <summary>
        /// A test over the context's diagnoses. Parameter names what is compared, Werte lists the
        /// codes, Existenz chooses presence or absence, and Operator combines the results per
        /// value.
        /// </summary>
        public class Bedingung
        {
            public String Parameter;
            public Boolean Existenz;

            public LogischerOperator Operator;

            public List<String> Werte;

            public SubBedingung SubBedingung;

            /// <summary>
            /// Computes one result per value and keeps two running results: one that is true only
            /// if all values are met (for And) and one that is true if any value is met (for Or).
            /// Example: Or, Existenz true, Werte ["A01","B02"], with only B02 among the diagnoses.
            /// A01 gives false and B02 gives true, so the method returns true. With And, it returns
            /// false right after A01.
            /// </summary>
            public bool IstErfüllt(KodierRegelwerkPrüfKontext k)
            {
                var bitErfüllt = true;
                var bitNichtErfüllt = false;

                foreach (var wert in Werte)
                {
                    if (Parameter == ParameterIcd)
                    {
                        // Codes are compared with ==, so matching is exact and case-sensitive.
                        // Only the first diagnosis with this code is checked against the
                        // sub-condition, even if a later one with the same code would pass it.
                        var diag = k.Diagnosen.FirstOrDefault(d => d.GetCode() == wert);

                        var bitWertErfüllt = diag != null;

                        if (bitWertErfüllt && (this.SubBedingung != null))
                        {
                            var bitUntervergleichErfüllt = true;

                            // A sub-condition parameter other than "DS" or "SL" leaves the match
                            // unchanged.
                            switch (this.SubBedingung.Parameter)
                            {
                                case ParameterDiagnoseSicherheit:
                                    bitUntervergleichErfüllt &= this.SubBedingung.Werte?.Contains(diag.GetDiagnosesicherheit()) ?? true;
                                    break;
                                case ParameterLokalisation:
                                    bitUntervergleichErfüllt &= this.SubBedingung.Werte?.Contains(diag.GetLokalisation()) ?? true;
                                    break;
                            }

                            if (!bitUntervergleichErfüllt)
                            {
                                bitWertErfüllt = false;
                            }
                        }

                        // Negation is applied after the sub-condition. So with Existenz false, a
                        // value counts as met when the code is absent, or present but failing the
                        // sub-condition.
                        if (!Existenz)
                        {
                            bitWertErfüllt = !bitWertErfüllt;
                        }

                        bitErfüllt &= bitWertErfüllt;
                        bitNichtErfüllt |= bitWertErfüllt;
                    }
                    else
                    {
                        // Any parameter other than "ICD" throws, but only when there is a value to
                        // test.
                        throw new ArgumentException("Unbekannter Prüfparameter: " + Parameter);
                    }

                    // Bei logischem UND muss die Bedingung in jedem Fall erfüllt sein
                    if ((Operator == LogischerOperator.And) && !bitErfüllt)
                    {
                        // With And, the first unmet value ends the loop early, so later values,
                        // including ones with an unknown parameter, are never examined.
                        return false;
                    }
                }

                // Bei logischem ODER muss mindestens eine Bedingung erfüllt sein
                if ((Operator == LogischerOperator.Or) && !bitNichtErfüllt)
                {
                    // With Or, no met value means false, and that includes an empty Werte list.
                    // With And, an empty list returns true.
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Adds nothing to Bedingung. Laden fills it from the pruefung element, and Pruefen reports
        /// the rule when it evaluates to true.
        /// </summary>
        public class Prüfung : Bedingung
        {
        }

        /// <summary>
        /// Flags lets Laden OR several check times into one value. The members are distinct powers
        /// of two, so they combine without overlap, and Keiner is zero.
        /// </summary>
        [Flags]
        public enum Prüfzeitpunkt
        {
            Keiner = 0,

            BeiKodierung = 1,

            ZurAbrechnung = 2,

            Wählbar = 4
        }

        /// <summary>
        /// Combined the same way as Prüfzeitpunkt; Keine (0) remains when no pruefgrundlage_liste
        /// is present.
        /// </summary>
        [Flags]
        public enum Prüfgrundlage
        {
            Keine = 0,

            Einzelfall = 1,

            Patientenstamm = 2,

            PatientenImQuartal = 4
        }

        public enum RegelKategorie
        {
            Behandlungsfallbezogen,

            Quartalsübergreifend
        }

        public enum Regelquelle
        {
            Para295SgbV,

            Icd10Gm
        }

        /// <summary>
        /// Or is the first member, so it is also the default of an Operator field that was never
        /// set, which matches the fallback in Laden.
        /// </summary>
        public enum LogischerOperator
        {
            Or,

            And
        }

        public enum Bezugsraum
        {
            Behandlungsfall,

            Quartal
        }

        /// <summary>
        /// One parsed kodierregel. The setters are internal, so code outside this assembly can read
        /// a rule but cannot change it.
        /// </summary>
        public  class Regel
        {
            public Bezugsraum Bezugsraum { get; internal set; }

            public int BezugsraumQuartale { get; internal set; }

            public Prüfzeitpunkt Prüfzeitpunkt { get; internal set; }

            public Prüfgrundlage Prüfgrundlage { get; internal set; }

            public Bedingung Bedingung { get; internal set; }

            public Prüfung Prüfung { get; internal set; }

            /// <summary>
            /// Created eagerly, so a rule built by Laden never has a null FehlerBehandlung, and
            /// Pruefen passes it on without a check.
            /// </summary>
            public RegelKorrektur FehlerBehandlung { get; internal set; } = new RegelKorrektur();

            public RegelKategorie Kategorie { get; internal set; }

            public string Beschreibung { get; internal set; }

            public string Kurzbeschreibung { get; internal set; }

            public IEnumerable<Regelthema> Regelthemen { get; internal set; }
        }
    }
    
    /// <summary>
    /// One reported rule violation. Pruefen sets Status to Fehler and points Korrektur at the
    /// violated rule's correction data.
    /// </summary>
    public class RegelVerstoss
    {
        public enum FehlerArt
        {
            /// <summary>
            /// Unbekannt is the first member and so the default Status of a RegelVerstoss created
            /// without setting it.
            /// </summary>
            Unbekannt,

            Hinweis,

            Warnung,

            Fehler
        }

        public FehlerArt Status;

        public RegelKorrektur Korrektur { get; internal set; }
    }

    /// <summary>
    /// Correction data for a violated rule. Hinweis and Vorschlag are texts; Operation with
    /// Parameter and Werte says what to add, delete or replace; SubParameter and SubWerte hold the
    /// subkorrektur values.
    /// </summary>
    public class RegelKorrektur
    {
        public enum KorrekturOperation
        {
            Add,

            Delete,

            Replace
        }

        public string Hinweis { get; internal set; }
        public string Vorschlag { get; internal set; }
        public string Parameter { get; internal set; }

        /// <summary>
        /// Add is the first member, so a rule without a korrektur element reports Operation Add,
        /// with null Parameter and Werte.
        /// </summary>
        public KorrekturOperation Operation { get; internal set; }

        public IEnumerable<string> Werte { get; internal set; }

        public IEnumerable<string> SubWerte { get; internal set; }

        public string SubParameter { get; internal set; }
    }

    /// <summary>
    /// Input and output of one Pruefen run. The caller fills Diagnosen, and Pruefen clears and
    /// refills the result lists, so earlier results are lost unless copied out first.
    /// </summary>
    public class KodierRegelwerkPrüfKontext 
    {
        /// <summary>
        /// The lists are get-only, so the same instances live as long as the context; callers
        /// change their contents, not the references.
        /// </summary>
        public List<IDiagnose> Diagnosen { get; } = new List<IDiagnose>();

        public List<RegelVerstoss> Fehler { get; } = new List<RegelVerstoss>();

        public List<RegelVerstoss> Hinweise { get; } = new List<RegelVerstoss>();

        public List<RegelVerstoss> Warnungen { get; } = new List<RegelVerstoss>();

        /// <summary>
        /// Uses the same exact, case-sensitive code comparison as Bedingung.IstErfüllt, and returns
        /// true when at least one diagnosis has the code.
        /// </summary>
        public bool EnthaeltDiagnose(string code)
        {
            return Diagnosen.Find(d => d.GetCode() == code) != null;
        }
    }
}
