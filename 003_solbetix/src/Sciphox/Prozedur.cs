/*
 * Renders one entry of Leistungen as a sciphox Prozedur element. Gnr, GnrText and the Vertretung
 * flag go into Prozedurcode, and Datum and Quartal go into Prozedurdatum.
 */
using System;
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class Prozedur : SciphoxElement
    {
        public override XElement GetContent()
        {
            // Any failure while building is rethrown as a general Exception with the original as
            // InnerException. One such failure is a null Gnr, GnrText or Quartal, which XAttribute
            // rejects.
            try
            {
                var ele = new XElement(LevelOne.Sciphox + "Prozedur",
                    new XElement(LevelOne.Sciphox + "Prozedurcode",
                        new XAttribute("S", "urn:keytabs/ivconsult/Leistungsposition"),
                        new XAttribute("V", Gnr),
                        new XAttribute("DN", GnrText),
                        new XAttribute("SN", Vertretung ? "V" : "E")
                    ),
                    new XElement(LevelOne.Sciphox + "Prozedurdatum",
                        new XAttribute("V", Datum.ToString(XmlDateFormat)),
                        new XAttribute("DN", Quartal)
                    )
                );
                return ele;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler beim Erstellen der SSU Prozedur", ex);
            }
        }

        public string Quartal { get; set; }
        public string Gnr { get; set; }
        public string GnrText { get; set; }
        public DateTime Datum { get; set; }
        public bool Vertretung { get; set; }
    }
}
