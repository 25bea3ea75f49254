/*
 * Turns a patient's statutory insurance card data into a sciphox insurance extension, nested
 * inside a local_header element marked to be ignored. GetContent reads only this object's
 * properties and returns a new element tree on every call.
 */
using System.Xml.Linq;

namespace solbetix.Sciphox;
/// <summary>
/// https://www.hl7.org/artifacts/38/CDA/2.16.840.1.113883.10.1.1.2.151.html#5.1.2.1
/// </summary>
public class SsuInsurance : SciphoxElement
{
  public string KassenName { get; set; }
  public string KassenNummer { get; set; }
  public string AbrechnungsVknr { get; set; }
  public string Versichertennummer { get; set; }
  public string Versichertenart { get; set; }
  public string BesonderePersonengruppe { get; set; }
  public string DmpKennzeichen { get; set; }
  public DateTime KartenEinleseDatum { get; set; }

  public override XElement GetContent()
  {
    // A nine-character number loses its first two characters, so "123456789" becomes "3456789".
    // Any other length is used unchanged.
    string iknr = KassenNummer.Length == 9 ? KassenNummer[2..] : KassenNummer;

    XElement container = new(LevelOne.DefaultNs + "local_header", new XAttribute("ignore", "all"), new XAttribute("descriptor", "sciphox"));
    XElement ssu_extension = new(LevelOne.Sciphox + "sciphox-ssu", new XAttribute("type", "insurance"), new XAttribute("country", "de"), new XAttribute("version", "v1"));
    // Null properties become empty attribute values. The insured number is trimmed, and the person
    // group and DMP marker are left-padded to two characters, so "4" becomes "04".
    XElement kvkElement = new(LevelOne.Sciphox + "GesetzlicheKrankenversicherung", new object[]
    {
      new XElement(LevelOne.Sciphox + "Kostentraegerbezeichnung", new XAttribute("V", KassenName ?? string.Empty)),
      new XElement(LevelOne.Sciphox + "KrankenkassennummerIK", new XAttribute("V", iknr)),
      new XElement(LevelOne.Sciphox + "AbrechnungsVKNR", new XAttribute("S", "AbrechnungsVKNR"), new XAttribute("V", AbrechnungsVknr ?? string.Empty)),
      new XElement(LevelOne.Sciphox + "Versichertennummer", new XAttribute("V", Versichertennummer?.Trim() ?? string.Empty)),
      new XElement(LevelOne.Sciphox + "Versichertenart", new XAttribute("S", "2.16.840.1.113883.3.7.1.1"), new XAttribute("V", Versichertenart ?? string.Empty)),
      new XElement(LevelOne.Sciphox + "BesonderePersonengruppe", new XAttribute("S", "1.2.276.0.76.5.222"), new XAttribute("V", BesonderePersonengruppe?.PadLeft(2, '0') ?? string.Empty)),
      new XElement(LevelOne.Sciphox + "DMP_Kennzeichnung", new XAttribute("S", "1.2.276.0.76.5.223"), new XAttribute("V", DmpKennzeichen?.PadLeft(2, '0') ?? string.Empty)),
    });

    // The card-read date element is added only when the date was set, meaning it differs from the
    // default DateTime.MinValue.
    if (KartenEinleseDatum > DateTime.MinValue)
    {
      kvkElement.Add(new XElement(LevelOne.Sciphox + "KVKEinlesedatum", new XAttribute("V", KartenEinleseDatum.ToString(SciphoxElement.XmlDateFormat))));
    }

    ssu_extension.Add(kvkElement);

    container.Add(ssu_extension);

    return container;
  }
}
