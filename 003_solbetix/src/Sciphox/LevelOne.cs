/*
 * Root of the document. It owns the header and body objects, defines the namespaces that the other
 * element types build their names from, and assembles levelone with the header before the body.
 */
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class LevelOne : SciphoxElement
    {
        public static readonly XNamespace DefaultNs = "urn::hl7-org/cda";
        public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        public static readonly XNamespace Sciphox = "urn::sciphox-org/sciphox";


        public LevelOne()
        {
            Header = new ClinicalDocumentHeader();
            Body = new BodyAbrechnungsdaten();
        }

        public ClinicalDocumentHeader Header { get; }
        public BodyAbrechnungsdaten Body { get; }

        public override XElement GetContent()
        {
            // Declaring the sciphox and xsi prefixes on the root lets nested elements in those
            // namespaces be written with these prefixes.
            var ele = new XElement(DefaultNs + "levelone",
                new XAttribute(XNamespace.Xmlns + "sciphox", Sciphox.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName));
            ele.Add(Header.GetContent());
            ele.Add(Body.GetContent());
            return ele;
        }
    }
}
