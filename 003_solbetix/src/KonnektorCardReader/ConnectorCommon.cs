/*
 * Collects the XML namespace names and the two types that the Konnektor messages share: the call
 * context sent in requests and the Status returned in responses. The namespaces are constants, so
 * the message classes can use them in attribute arguments, often through a using static directive.
 */
namespace KonnektorCardReader {

    /// <summary>
    /// XML namespaces of the Konnektor schemas the called operations use.
    /// </summary>
    public static class KonnektorNamespaces {
        public const string CONN = "http://ws.gematik.de/conn/ConnectorCommon/v5.0";
        public const string CCTX = "http://ws.gematik.de/conn/ConnectorContext/v2.0";
        public const string CARDCMN = "http://ws.gematik.de/conn/CardServiceCommon/v2.0";
        public const string CARD = "http://ws.gematik.de/conn/CardService/v8.1";
        public const string CT = "http://ws.gematik.de/conn/CardTerminalInfo/v8.0";
        public const string PI = "http://ws.gematik.de/int/version/ProductInformation/v1.1";
        public const string EVT = "http://ws.gematik.de/conn/EventService/v7.2";
        public const string VSD = "http://ws.gematik.de/conn/vsds/VSDService/v5.2";
        public const string KVK = "http://ws.gematik.de/conn/vsds/KvkService/v4.0";
    }

    /// <summary>
    /// The call context (CCTX:Context) every operation carries.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace=KonnektorNamespaces.CCTX)]
    public partial class ContextType {
        /// <summary>
        /// The context is typed in CCTX, but each of its fields is written as an element in the
        /// CONN namespace.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Namespace=KonnektorNamespaces.CONN)]
        public string MandantId;
        /// <summary>
        /// XmlSerializer omits an element whose field is null, so the context holds only the fields
        /// that are set.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Namespace=KonnektorNamespaces.CONN)]
        public string ClientSystemId;
        [System.Xml.Serialization.XmlElementAttribute(Namespace=KonnektorNamespaces.CONN)]
        public string WorkplaceId;
        [System.Xml.Serialization.XmlElementAttribute(Namespace=KonnektorNamespaces.CONN)]
        public string UserId;
    }

    /// <summary>
    /// CONN:Status of an answer; errors arrive as SOAP faults.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace=KonnektorNamespaces.CONN)]
    public partial class Status {
        /// <summary>
        /// The Result type comes from the event service reference, so every response Status depends
        /// on that type.
        /// </summary>
        public EventServiceReference.Result Result;
    }
}
