/*
 * Defines the SOAP messages that read a KVK card through the Konnektor KVK service. The request
 * names the card by its handle together with the call context, and the response returns the card's
 * data as base64-decoded bytes.
 */
using System.ServiceModel;
using System.Xml.Serialization;
using static KonnektorCardReader.KonnektorNamespaces;

namespace KonnektorCardReader.KvkServiceReference {

    [MessageContract(IsWrapped=false)]
    public partial class ReadKVKRequest {
        [MessageBodyMember(Namespace=KVK, Order=0)]
        public ReadKVK ReadKVK;
    }

    [MessageContract(IsWrapped=false)]
    public partial class ReadKVKResponse1 {
        [MessageBodyMember(Namespace=KVK, Order=0)]
        public ReadKVKResponse ReadKVKResponse;
    }

    [XmlType(AnonymousType=true, Namespace=KVK)]
    public partial class ReadKVK {
        /// <summary>
        /// Has no XmlElement attribute, so unlike Context it carries no namespace of its own.
        /// </summary>
        public string KVKHandle;
        [XmlElement(Namespace=CCTX)]
        public ContextType Context;
    }

    [XmlType(AnonymousType=true, Namespace=KonnektorNamespaces.KVK)]
    public partial class ReadKVKResponse {
        /// <summary>
        /// The KVK's insurance data template, unchanged.
        /// </summary>
        [XmlElement(DataType="base64Binary")]
        public byte[] KVK;
    }

    [XmlType(AnonymousType=true, Namespace="http://ws.gematik.de/tel/error/v2.0")]
    public partial class Error {
    }
}
