/*
 * Loads a catalog XML file into a four-level tree of HauptZweig, HauptKapitel, Kapitel and
 * UnterKapitel nodes, plus an index that finds any node by its numeric Value. Initialize must run
 * before the tree, the index or the validity range hold anything. It reads the header's
 * service_tmr range into GültigVon and GültigBis, then walks the body. Each node reads its fields
 * through GetElementValue and keeps its description as inner markup.
 */
using solbetix.Model;
using VELMEDOR;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace solbetix.Service
{
    public class VerschlüsselungsanleitungStammdatei : IService
    {
        /// <summary>
        /// Namespace of the catalog body elements, used by GetElementValue unless a caller
        /// overrides it; ehd covers the root's header and body.
        /// </summary>
        private static readonly XNamespace xmlns = XNamespace.Get("urn:ehd/va/001");
        private static readonly XNamespace ehd = XNamespace.Get("urn:ehd/001");
        public class Knoten
        {
            public int Value { get; set; }
            public string Titel { get; set; }
            public string Nr { get; set; }
            public string Beschreibung { get; set; }

            /// <summary>
            /// Removes the namespace from the element and, recursively, from every descendant, so
            /// the markup copied into Beschreibung uses plain local names. This changes the loaded
            /// document in place.
            /// </summary>
            private static void RemoveAllNamespaces(XElement element)
            {
                if (element == null)
                    return;
                element.Name = element.Name.LocalName; // Entfernt den Namespace
                foreach (var node in element.DescendantNodes().OfType<XElement>())
                    RemoveAllNamespaces(node);
            }

            /// <summary>
            /// Collapses each run of space characters into one. Tabs and line breaks are kept, and
            /// a single edge space stays: 'a   b' gives 'a b', and ' x ' stays ' x '. The buffer is
            /// sized to the input because the output never grows.
            /// </summary>
            private static string TrimAllWithInplaceCharArray(string str)
            {
                var result = new char[str.Length];
                var len = 0;
                var previousWasSpace = false;

                foreach (var c in str)
                {
                    if (c == ' ')
                    {
                        if (!previousWasSpace)
                        {
                            previousWasSpace = true;
                            result[len++] = c;
                        }
                    }
                    else
                    {
                        result[len++] = c;
                        previousWasSpace = false;
                    }
                }
                return new string(result, 0, len);
            }

            /// <summary>
            /// A missing or non-numeric V on the element itself makes int.Parse throw
            /// FormatException, which aborts Initialize.
            /// </summary>
            internal void LoadFromXml(XElement ele)
            {
                Value = int.Parse(GetElementValue(ele));
                Titel = GetElementValue(ele, "titel");
                Nr = GetElementValue(ele, "nr");
                // The description is the serialized markup of all child nodes concatenated, not
                // just their text. A missing beschreibung yields an empty string.
                var beschreibung = ele.Element(xmlns + "beschreibung");
                RemoveAllNamespaces(beschreibung);
                Beschreibung = TrimAllWithInplaceCharArray(
                    string.Concat(beschreibung?.Nodes().Select(n => n.ToString()) ?? Enumerable.Empty<string>()) ?? "");
            }
        }

        public class HauptZweig : Knoten
        {
            public List<HauptKapitel> Hauptkapitel { get; } = [];
        }

        public class HauptKapitel : Knoten
        {
            public List<Kapitel> KapitelListe { get; } = [];
        }

        public class Kapitel : Knoten
        {
            public List<UnterKapitel> Unterkapitel { get; } = [];
        }

        public class UnterKapitel : Knoten
        {

        }

        private readonly string datei;
        private readonly int jahr;

        /// <summary>
        /// Index from Value to node across all levels. A Value repeated anywhere in the file makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        private readonly Dictionary<int, Knoten> inhaltsverzeichnis;
        public List<HauptZweig> HauptZweige { get; }

        /// <summary>
        /// Flat list of every HauptKapitel from all branches, in document order.
        /// </summary>
        public List<HauptKapitel> HauptKapitelListe { get; }


        /// <summary>
        /// Follows the slash-separated path through the first matching child at each step. It
        /// returns the attribute's value, or empty when any step or the attribute is missing. With
        /// path titel it reads V of ele's titel child; with no path it reads ele's own attribute.
        /// </summary>
        private static string GetElementValue(XElement ele, string path = null, string attributeName = "V", XNamespace nsOverride = null)
        {
            var ns = nsOverride ?? xmlns;
            var ret = ele;
            if (!string.IsNullOrEmpty(path))
            {
                foreach (var pa in path.Split('/'))
                {
                    ret = ret?.Element(ns + pa);
                }
            }
            if (ret == null)
                return string.Empty;
            return ret.Attribute(attributeName)?.Value ?? string.Empty;
        }

        public VerschlüsselungsanleitungStammdatei(string datei, int jahr)
        {
            this.datei = datei;
            this.jahr = jahr;
            HauptZweige = [];
            inhaltsverzeichnis = [];
            HauptKapitelListe = [];
        }

        public bool Loaded { get; private set; }

        public bool Loading { get; private set; }

        /// <summary>
        /// Loading is reset in finally even when loading throws, and Loaded is set only after the
        /// whole tree is built.
        /// </summary>
        public void Initialize(IProgress<int> callback)
        {
            try
            {
                Loading = true;
                // A second call reloads the file, so the tree and the lookup start empty.
                inhaltsverzeichnis.Clear();
                HauptZweige.Clear();
                HauptKapitelListe.Clear();
                // If opening or parsing fails, the collections stay cleared.
                using var fs = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read);
                var document = XDocument.Load(fs);
                if (document.Root == null)
                {
                    throw new Exception("invalid xml file");
                }
                var bodyNode = document.Root.Element(ehd + "body");
                if (bodyNode == null)
                {
                    throw new Exception("invalid xml file: body not found");
                }
                var headerNode = document.Root.Element(ehd + "header");
                if (headerNode == null) throw new Exception("invalid xml file: header not found");
                // V holds a start and an optional end separated by two dots. A missing attribute
                // gives one empty part, so both bounds become IntDate.Null.
                var tmr = GetElementValue(headerNode, "service_tmr", nsOverride: ehd).Split("..");
                GültigVon = DateTime.TryParse(tmr[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt) ? new IntDate(dt) : IntDate.Null;
                GültigBis = tmr.Length > 1 ? DateTime.TryParse(tmr[1], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt1) ? new IntDate(dt1) : IntDate.Null : IntDate.Null;
                // Descendants searches at any depth. Each node enters the index before its
                // children and its parent's list after them, so the lists keep document order.
                foreach (var hauptZweig in bodyNode.Descendants(xmlns + "haupt_zweig"))
                {
                    var zweig = new HauptZweig();
                    zweig.LoadFromXml(hauptZweig);
                    inhaltsverzeichnis.Add(zweig.Value, zweig);
                    foreach (var hauptKapitel in hauptZweig.Descendants(xmlns + "hauptkapitel"))
                    {
                        var kapitel = new HauptKapitel();
                        kapitel.LoadFromXml(hauptKapitel);
                        inhaltsverzeichnis.Add(kapitel.Value, kapitel);
                        HauptKapitelListe.Add(kapitel);
                        foreach (var k in hauptKapitel.Descendants(xmlns + "kapitel"))
                        {
                            var kap = new Kapitel();
                            kap.LoadFromXml(k);
                            inhaltsverzeichnis.Add(kap.Value, kap);
                            foreach (var uk in k.Descendants(xmlns + "unterkapitel"))
                            {
                                var uki = new UnterKapitel();
                                uki.LoadFromXml(uk);
                                inhaltsverzeichnis.Add(uki.Value, uki);
                                kap.Unterkapitel.Add(uki);
                            }
                            kapitel.KapitelListe.Add(kap);
                        }
                        zweig.Hauptkapitel.Add(kapitel);
                    }
                    HauptZweige.Add(zweig);
                }
                Loaded = true;
            }
            finally
            {
                Loading = false;
            }
        }

        public string GetServiceId()
        {
            return "SDVA";
        }

        public string GetServiceName()
        {
            return "Verschlüsselungsanleitung-Stammdatei " + jahr;
        }

        /// <summary>
        /// Finds a node at any level by its Value, or returns null when the number is absent or
        /// Initialize has not run.
        /// </summary>
        public Knoten? GetKnoten(int nr)
        {
            return inhaltsverzeichnis.TryGetValue(nr, out var knot) ? knot : null;
        }

        public bool DelayLoading => false;

        public IntDate GültigVon { get; private set; }

        public IntDate GültigBis { get; private set; }
    }
}
