/*
 * Produces the sciphox software extension inside a local_header element, using the same wrapper as
 * the insurance element but with type "software". Every value is a literal: the product name,
 * version, software type, and two contact blocks. The contact blocks share an organization,
 * address and phone, and differ only in their Kontakttyp code and display name. The class has no
 * input properties, so every call returns an equal element tree.
 */
using System.Xml.Linq;

namespace solbetix.Sciphox;

/// <summary>
/// https://www.hl7.org/artifacts/38/CDA/2.16.840.1.113883.10.1.1.2.151.html#5.1.1.1
/// </summary>
public class SsuSoftware : SciphoxElement
{
  public override XElement GetContent()
  {
    // The name, version and contact details are hard-coded here. Changing the reported version or
    // contacts means editing these literals. Contact entries use the default namespace for
    // organization, address and telecom, and the sciphox namespace for the rest.
    XElement softwareElement = new(LevelOne.Sciphox + "Software"
    , new XElement(LevelOne.Sciphox + "SoftwareName", new XAttribute("V", "SOLBETIX"))
    , new XElement(LevelOne.Sciphox + "SoftwareVersion", new XAttribute("V", "1.9.6"))
    , new XElement(LevelOne.Sciphox + "SoftwareTyp",
        new XAttribute("V", "PVS"),
        new XAttribute("DN", "Arztpraxissoftware")
        )
    , new XElement(LevelOne.Sciphox + "Kontakt",
        new XElement(LevelOne.Sciphox + "Kontakttyp"
            , new XAttribute("S", "1.2.276.0.76.3.1.1.5.2.3")
            , new XAttribute("DN", "Softwareverantwortlicher")
            , new XAttribute("V", "SOFTV"))
        , new XElement(LevelOne.DefaultNs + "organization.nm", new XAttribute("V", "Beispiel Software"))
        , new XElement(LevelOne.DefaultNs + "addr"
            , new XElement(LevelOne.DefaultNs + "STR", new XAttribute("V", "Musterstraße"))
            , new XElement(LevelOne.DefaultNs + "HNR", new XAttribute("V", "1"))
            , new XElement(LevelOne.DefaultNs + "ZIP", new XAttribute("V", "12345"))
            , new XElement(LevelOne.DefaultNs + "CTY", new XAttribute("V", "Musterstadt"))
        )
        , new XElement(LevelOne.DefaultNs + "telecom"
            , new XAttribute("V", "tel:01234567890")
            , new XAttribute("USE", "WP"))
     )
     , new XElement(LevelOne.Sciphox + "Kontakt",
        new XElement(LevelOne.Sciphox + "Kontakttyp"
            , new XAttribute("S", "1.2.276.0.76.3.1.1.5.2.3")
            , new XAttribute("DN", "RegionalerSystembetreuer")
            , new XAttribute("V", "REGS"))
        , new XElement(LevelOne.DefaultNs + "organization.nm", new XAttribute("V", "Beispiel Software"))
        , new XElement(LevelOne.DefaultNs + "addr"
            , new XElement(LevelOne.DefaultNs + "STR", new XAttribute("V", "Musterstraße"))
            , new XElement(LevelOne.DefaultNs + "HNR", new XAttribute("V", "1"))
            , new XElement(LevelOne.DefaultNs + "ZIP", new XAttribute("V", "12345"))
            , new XElement(LevelOne.DefaultNs + "CTY", new XAttribute("V", "Musterstadt"))
        )
        , new XElement(LevelOne.DefaultNs + "telecom"
            , new XAttribute("V", "tel:01234567890")
            , new XAttribute("USE", "WP"))
     )
     );

    // The ignore and descriptor attributes match those on the insurance header, so both extensions
    // are wrapped the same way.
    XElement container = new(LevelOne.DefaultNs + "local_header", new XAttribute("ignore", "all"), new XAttribute("descriptor", "sciphox"));

    container.Add(new XElement(LevelOne.Sciphox + "sciphox-ssu", new XAttribute("type", "software"), new XAttribute("country", "de"), new XAttribute("version", "v1")
        , softwareElement));
    return container;
  }
}
