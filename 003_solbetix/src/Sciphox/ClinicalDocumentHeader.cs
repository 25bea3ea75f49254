/*
 * Builds clinical_document_header from the identifiers, a fixed document type code and the date,
 * followed by the provider, patient and software subtrees in that order. The child objects are
 * created once in the constructor; the caller fills them through their properties before calling
 * GetContent.
 */
using System;
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class ClinicalDocumentHeader : SciphoxElement
    {
        public ClinicalDocumentHeader()
        {
            Provider = new ProviderArzt();
            Patient = new Patient();
            Software = new SsuSoftware();
        }

        public string IdEx { get; set; }
        public string ArztLanr { get; set; }
        public ProviderArzt Provider { get; }
        public Patient Patient { get; }
        public SsuSoftware Software { get; }
        public DateTime Datum { get; set; }

        public override XElement GetContent()
        {
            var ele = new XElement(LevelOne.DefaultNs + "clinical_document_header");
            // IdEx and ArztLanr must be set, because XAttribute rejects a null value with
            // ArgumentNullException.
            ele.Add(new XElement(LevelOne.DefaultNs + "id",
                new XAttribute("EX", IdEx),
                new XAttribute("RT", ArztLanr)));
            ele.Add(new XElement(LevelOne.DefaultNs + "document_type_cd",
                new XAttribute("V", "PRIA_HOMOE"),
                new XAttribute("S", "urn:keytabs/ivpria/doctypes"),
                new XAttribute("DN", "Vertrag Klassische Homöopathie")));
            // Both timestamps come from the single Datum and carry only its date part in
            // XmlDateFormat. An unset Datum is written as the date of DateTime.MinValue.
            ele.Add(new XElement(LevelOne.DefaultNs + "service_tmr",
                new XAttribute("V", Datum.ToString(XmlDateFormat))));
            ele.Add(new XElement(LevelOne.DefaultNs + "origination_dttm",
                new XAttribute("V", Datum.ToString(XmlDateFormat))));
            ele.Add(Provider.GetContent());
            ele.Add(Patient.GetContent());
            ele.Add(Software.GetContent());
            return ele;
        }
    }
}
