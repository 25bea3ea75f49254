/*
 * WCF client contract for the Konnektor's ReadVSD SOAP operation, serialized with XmlSerializer.
 * The request puts one ReadVSD element directly in the SOAP body, carrying two handles, two flags
 * and a call context. The reply likewise holds one ReadVSDResponse element with four base64 byte
 * arrays. Faults are read as the Error type from the tel/error namespace.
 */
using System.ServiceModel;
using System.Xml.Serialization;
using static KonnektorCardReader.KonnektorNamespaces;

namespace KonnektorCardReader.VSDServiceReference {

    /// <summary>
    /// VSDM service of the Konnektor: reads the insured's data (PD, VD, GVD) of an eGK.
    /// </summary>
    [ServiceContract(Namespace="http://ws.gematik.de/conn/vsds/VSDService/v5.2", ConfigurationName="VSDServiceReference.VSDServicePortType")]
    public interface VSDServicePortType {

        /// <summary>
        /// ReplyAction "*" lets any reply action match. SupportFaults lets XmlSerializer also read
        /// the Error fault detail.
        /// </summary>
        [OperationContract(Action="http://ws.gematik.de/conn/vsds/VSDService/v5.2#ReadVSD", ReplyAction="*")]
        [FaultContract(typeof(Error), Action="http://ws.gematik.de/conn/vsds/VSDService/v5.2#ReadVSD", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [XmlSerializerFormat(SupportFaults=true)]
        ReadVSDResponse1 ReadVSD(ReadVSDRequest request);
    }

    [MessageContract(IsWrapped=false)]
    public partial class ReadVSDRequest {
        /// <summary>
        /// Because the contract is unwrapped, this element is the body's root with no outer
        /// wrapper.
        /// </summary>
        [MessageBodyMember(Namespace=VSD, Order=0)]
        public ReadVSD ReadVSD;
    }

    [MessageContract(IsWrapped=false)]
    public partial class ReadVSDResponse1 {
        [MessageBodyMember(Namespace=VSD, Order=0)]
        public ReadVSDResponse ReadVSDResponse;
    }

    [XmlType(AnonymousType=true, Namespace=VSD)]
    public partial class ReadVSD {
        /// <summary>
        /// XmlSerializer writes these fields as child elements in declaration order.
        /// </summary>
        public string EhcHandle;
        public string HpcHandle;
        public bool PerformOnlineCheck;
        public bool ReadOnlineReceipt;
        /// <summary>
        /// Only Context goes into the CCTX namespace; the other fields stay in VSD.
        /// </summary>
        [XmlElement(Namespace=CCTX)]
        public ContextType Context;
    }

    /// <summary>
    /// The data arrive gzip-compressed.
    /// </summary>
    [XmlType(AnonymousType=true, Namespace=VSD)]
    public partial class ReadVSDResponse {
        /// <summary>
        /// XmlSerializer base64-decodes each element into raw bytes.
        /// </summary>
        [XmlElement(DataType="base64Binary")]
        public byte[] PersoenlicheVersichertendaten;
        [XmlElement(DataType="base64Binary")]
        public byte[] AllgemeineVersicherungsdaten;
        [XmlElement(DataType="base64Binary")]
        public byte[] GeschuetzteVersichertendaten;
        [XmlElement(DataType="base64Binary")]
        public byte[] Pruefungsnachweis;
    }

    [XmlType(AnonymousType=true, Namespace="http://ws.gematik.de/tel/error/v2.0")]
    public partial class Error {
    }
}
