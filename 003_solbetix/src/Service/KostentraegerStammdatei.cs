/*
 * Loads the insurer entries of an XML master file into a list and a map by VKNR. It then answers
 * lookups by IK, finds the insurer that bills after mergers, and runs prefix or name searches.
 * Initialize builds both collections locally and assigns them only once the file is fully read.
 * Before that, and after a failing load, the searches work on the previous data, which is empty at
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using solbetix.Kbv;

namespace solbetix.Service
{
    /// <summary>
    /// Reads the KBV insurer master file (SDKT, namespace urn:ehd/kts/001) for the insurer search
    /// and for resolving an IK read from a card.
    /// </summary>
    public class KostenträgerStammdatei : IService
    {
        private static readonly XNamespace kts = XNamespace.Get("urn:ehd/kts/001");
        private readonly string datei;
        private List<Kostenträger> kostenträger = new List<Kostenträger>();
        private Dictionary<string, Kostenträger> nachVknr = new Dictionary<string, Kostenträger>();

        public KostenträgerStammdatei(string datei)
        {
            this.datei = datei;
        }

        /// <summary>
        /// An IK can belong to several entries (one per KV region); an entry whose IK is valid
        /// today is preferred. Null for an unknown IK.
        /// </summary>
        public Kostenträger GetKostenträgerByIk(string ik)
        {
            // Each (insurer, matching IK) pair is ranked 0 if that IK is valid today and 1
            // otherwise. OrderBy is stable, so among equal ranks the insurer read first from the
            // file wins.
            return kostenträger
                .SelectMany(kt => kt.IkListe.Where(i => i.Ik == ik).Select(i => (kt, i)))
                .OrderBy(t => t.i.IstGültig(DateTime.Today) ? 0 : 1)
                .Select(t => t.kt)
                .FirstOrDefault();
        }

        /// <summary>
        /// The insurer that bills for the IK: for a merged insurer the one that took it over
        /// (followed through further mergers), else the insurer itself. Null for an unknown IK.
        /// </summary>
        public Kostenträger GetAbrechKostenträger(string ik)
        {
            var kt = GetKostenträgerByIk(ik);
            var besucht = new HashSet<Kostenträger>();
            // While the current insurer is merged, the loop follows AufnehmenderKostenträger, a
            // VKNR, through nachVknr. besucht ends a loop such as A to B back to A at the insurer
            // seen twice. The walk also stops at an insurer that is not merged or whose successor
            // is not in the file, and that insurer is returned.
            while (kt != null && kt.Fusioniert && besucht.Add(kt) && kt.AufnehmenderKostenträger != null &&
                   nachVknr.TryGetValue(kt.AufnehmenderKostenträger, out var nachfolger))
            {
                kt = nachfolger;
            }

            return kt;
        }

        public List<Kostenträger> SucheNachVknr(string vknr)
        {
            // Ordinal prefix match on the VKNR; an empty search string matches every insurer.
            return kostenträger.Where(kt => kt.VKNR.StartsWith(vknr, StringComparison.Ordinal)).ToList();
        }

        public List<Kostenträger> SucheNachIk(string ik)
        {
            return kostenträger.Where(kt => kt.IkListe.Any(i => i.Ik.StartsWith(ik, StringComparison.Ordinal))).ToList();
        }

        public List<Kostenträger> SucheNachName(string name)
        {
            // Matches anywhere in the name or short name, regardless of case. Both default to
            // empty when missing from the file.
            return kostenträger.Where(kt => kt.Name.Contains(name, StringComparison.CurrentCultureIgnoreCase) ||
                                            kt.KurzName.Contains(name, StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        #region IService-Member

        public void Initialize(IProgress<int> callback)
        {
            Loading = true;
            try
            {
                // FileShare.Read lets other readers open the file at the same time.
                using var stream = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read);
                var liste = new List<Kostenträger>();
                var vknrListe = new Dictionary<string, Kostenträger>();
                foreach (var ele in XDocument.Load(stream).Descendants(kts + "kostentraeger"))
                {
                    var bezeichnung = ele.Element(kts + "bezeichnung");
                    var ende = ele.Element(kts + "existenzbeendigung");
                    var kt = new Kostenträger
                    {
                        VKNR = ele.Attribute("V")?.Value ?? string.Empty,
                        Name = bezeichnung?.Element(kts + "name")?.Attribute("V")?.Value ?? string.Empty,
                        KurzName = bezeichnung?.Element(kts + "kurzname")?.Attribute("V")?.Value ?? string.Empty,
                        Fusioniert = ende?.Attribute("V")?.Value == "F",
                        Aufgelöst = ende?.Attribute("V")?.Value == "A",
                        AufnehmenderKostenträger = ende?.Element(kts + "aufnehmender_kostentraeger")?.Attribute("V")?.Value
                    };

                    foreach (var ik in ele.Element(kts + "ik_liste")?.Elements(kts + "ik") ?? Enumerable.Empty<XElement>())
                    {
                        // The validity is written as from..to. Without ".." only the start is set,
                        // and an empty or unparsable part gives null.
                        var zeitraum = (ik.Element(kts + "gueltigkeit")?.Attribute("V")?.Value ?? string.Empty).Split("..");
                        kt.IkListe.Add(new Institutionskennzeichen
                        {
                            Ik = ik.Attribute("V")?.Value,
                            GültigVon = Datum(zeitraum[0]),
                            GültigBis = zeitraum.Length > 1 ? Datum(zeitraum[1]) : null
                        });
                        // If several IKs are marked abrechnungs_ik, the last one read is kept.
                        if (ik.Attribute("R")?.Value == "abrechnungs_ik")
                        {
                            kt.AbrechIk = ik.Attribute("V")?.Value;
                        }
                    }

                    // Without a marked billing IK the first listed IK is used; with no IKs it
                    // stays null.
                    kt.AbrechIk ??= kt.IkListe.FirstOrDefault()?.Ik;

                    foreach (var bereich in ele.Element(kts + "kt_abrechnungsbereich_liste")?.Elements(kts + "kt_abrechnungsbereich") ?? Enumerable.Empty<XElement>())
                    {
                        // Keyed by the billing area's V attribute; a repeated area overwrites the
                        // earlier name.
                        kt.Bedruckungsnamen[bereich.Attribute("V")?.Value ?? string.Empty] =
                            bereich.Element(kts + "bedruckungsname")?.Attribute("V")?.Value;
                    }

                    liste.Add(kt);
                    // With a duplicated VKNR both entries stay in the list, but the map, and so
                    // the merger lookups, keeps the later one.
                    vknrListe[kt.VKNR] = kt;
                }

                kostenträger = liste;
                nachVknr = vknrListe;
                Loaded = true;
            }
            finally
            {
                Loading = false;
            }

            // Only the form yyyy-MM-dd is accepted; anything else gives null.
            static DateTime? Datum(string s) =>
                DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        }

        public string GetServiceId() => "KBVKT";

        public string GetServiceName() => "Kostenträger-Stammdatei (KBV)";

        public bool Loaded { get; private set; }

        public bool Loading { get; private set; }

        public bool DelayLoading => false;

        #endregion IService-Member
    }
}
