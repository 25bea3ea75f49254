/*
 * Defines the SOAP messages for asking the Konnektor card service for a PIN's status. The request
 * carries the call context, the card handle and the PIN type, and the response carries a Status
 * and the PIN status. The messages are unwrapped, and their namespaces come from
 * KonnektorNamespaces, so one body element mixes elements of several schemas.
 */
using System.ServiceModel;
using System.Xml.Serialization;
using static KonnektorCardReader.KonnektorNamespaces;

namespace KonnektorCardReader.CardServiceReference {

    [MessageContract(IsWrapped=false)]
    public partial class GetPinStatusRequest {
        /// <summary>
        /// With IsWrapped=false, the body element is GetPinStatus itself, in the CARD namespace.
        /// </summary>
        [MessageBodyMember(Namespace=CARD, Order=0)]
        public GetPinStatus GetPinStatus;
    }

    [MessageContract(IsWrapped=false)]
    public partial class GetPinStatusResponse1 {
        [MessageBodyMember(Namespace=CARD, Order=0)]
        public GetPinStatusResponse GetPinStatusResponse;
    }

    [XmlType(AnonymousType=true, Namespace=CARD)]
    public partial class GetPinStatus {
        [XmlElement(Namespace=CCTX)]
        public ContextType Context;
        [XmlElement(Namespace=CONN)]
        public string CardHandle;
        [XmlElement(Namespace=CARDCMN)]
        public string PinTyp;
    }

    [XmlType(AnonymousType=true, Namespace=CARD)]
    public partial class GetPinStatusResponse {
        [XmlElement(Namespace=CONN)]
        public Status Status;
        public PinStatusEnum PinStatus;
        /// <summary>
        /// Following the XmlSerializer convention, this is false when the reply has no PinStatus
        /// element, and PinStatus then holds the enum's default; check it before using PinStatus.
        /// </summary>
        [XmlIgnore]
        public bool PinStatusSpecified;
    }

    [XmlType(AnonymousType=true, Namespace="http://ws.gematik.de/tel/error/v2.0")]
    public partial class Error {
    }

    // Operations solbetix does not call: the contract names their messages, which carry nothing here.
    public partial class VerifyPinRequest { }
    public partial class VerifyPinResponse { }
    public partial class ChangePinRequest { }
    public partial class ChangePinResponse { }
    public partial class UnblockPinRequest { }
    public partial class UnblockPinResponse { }
    public partial class EnablePinRequest { }
    public partial class EnablePinResponse { }
    public partial class DisablePinRequest { }
    public partial class DisablePinResponse { }
}
