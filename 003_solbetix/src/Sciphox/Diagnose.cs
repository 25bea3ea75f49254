/*
 * Renders one diagnosis as a sciphox Diagnose element. Icd and IcdText go into Diagnosecode, and
 * Datum goes into Diagnosedatum. BodyAbrechnungsdaten collects these elements into its diagnoses
 * block.
 */
using System;
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class Diagnose : SciphoxElement
    {
        public override XElement GetContent()
        {
            var ele = new XElement(LevelOne.Sciphox + "Diagnose",
                new XElement(LevelOne.Sciphox + "Diagnosecode",
                    new XAttribute("V", Icd),
                    new XAttribute("S", "2.16.840.1.113883.3.7.1.6.3"),
                    new XAttribute("DN", IcdText)),
                new XElement(LevelOne.Sciphox + "Diagnosedatum",
                    new XAttribute("value", Datum.ToString(XmlDateFormat)))
            );
            // The optional children follow in a fixed order, Lokalisation and then Diagnosezusatz.
            // A null or empty value leaves its element out instead of writing an empty attribute.
            if (!string.IsNullOrEmpty(Lokalisation))
            {
                ele.Add(new XElement(LevelOne.Sciphox + "Lokalisation",
                    new XAttribute("value", Lokalisation)));
            }
            if (!string.IsNullOrEmpty(Zusatz))
            {
                ele.Add(new XElement(LevelOne.Sciphox + "Diagnosezusatz",
                    new XAttribute("value", Zusatz)));
            }
            return ele;
        }

        public string Icd { get; set; }
        public string IcdText { get; set; }
        public string Zusatz { get; set; }
        public string Lokalisation { get; set; }

        public DateTime Datum { get; set; }
    }
}
