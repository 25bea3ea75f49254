/*
 * Defines the SOAP messages that list the card terminals and the inserted cards through the
 * Konnektor event service. Each request type wraps a body carrying the call context. GetCards can
 * also narrow the search by terminal and card type. Each response wrapper unwraps a body that
 * carries a Status and an array of terminal or card descriptions. Elements from several schemas
 * meet in one message, so each field names its namespace through KonnektorNamespaces.
 */
using System.ServiceModel;
using System.Xml.Serialization;
using solbetix.Cardreader.Konnektor;
using static KonnektorCardReader.KonnektorNamespaces;

namespace KonnektorCardReader.EventServiceReference {

    [MessageContract(IsWrapped=false)]
    public partial class GetCardTerminalsRequest {
        /// <summary>
        /// Unwrapped, so the body element is GetCardTerminals itself, in the EVT namespace.
        /// </summary>
        [MessageBodyMember(Namespace=EVT, Order=0)]
        public GetCardTerminals GetCardTerminals;
    }

    [MessageContract(IsWrapped=false)]
    public partial class GetCardTerminalsResponse1 {
        [MessageBodyMember(Namespace=EVT, Order=0)]
        public GetCardTerminalsResponse GetCardTerminalsResponse;
    }

    [XmlType(AnonymousType=true, Namespace=EVT)]
    public partial class GetCardTerminals {
        [XmlElement(Namespace=CCTX)]
        public ContextType Context;
    }

    [XmlType(AnonymousType=true, Namespace=EVT)]
    public partial class GetCardTerminalsResponse {
        [XmlElement(Namespace=CONN)]
        public Status Status;
        /// <summary>
        /// The array is read from a CardTerminals wrapper in the CT namespace with CardTerminal
        /// children; if the reply lacks the wrapper, the field stays null, so check it before
        /// iterating.
        /// </summary>
        [XmlArray(Namespace=CT), XmlArrayItem("CardTerminal", IsNullable=false)]
        public CardTerminalInfoType[] CardTerminals;
    }

    [XmlType(Namespace=CT)]
    public partial class CardTerminalInfoType {
        [XmlElement(Namespace=PI)]
        public ProductInformation ProductInformation;
        [XmlElement(Namespace=CARDCMN)]
        public string CtId;
        public string Name;
        public CardTerminalInfoTypeIPAddress IPAddress;
        /// <summary>
        /// XmlSerializer maps nonNegativeInteger to a string, so parse it before using it as a
        /// number.
        /// </summary>
        [XmlElement(DataType="nonNegativeInteger")]
        public string Slots;
        /// <summary>
        /// A missing Connected element leaves this false.
        /// </summary>
        public bool Connected;
    }

    [XmlType(AnonymousType=true, Namespace=CT)]
    public partial class CardTerminalInfoTypeIPAddress {
        /// <summary>
        /// The address arrives as either an IPV4Address or an IPV6Address element: Item receives
        /// its text, and ItemElementName records which of the two it was.
        /// </summary>
        [XmlElement("IPV4Address", typeof(string), DataType="token")]
        [XmlElement("IPV6Address", typeof(string), DataType="token")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType1 ItemElementName;
    }

    [MessageContract(IsWrapped=false)]
    public partial class GetCardsRequest {
        [MessageBodyMember(Namespace=EVT, Order=0)]
        public GetCards GetCards;
    }

    [MessageContract(IsWrapped=false)]
    public partial class GetCardsResponse1 {
        [MessageBodyMember(Namespace=EVT, Order=0)]
        public GetCardsResponse GetCardsResponse;
    }

    [XmlType(AnonymousType=true, Namespace=EVT)]
    public partial class GetCards {
        [XmlElement(Namespace=CCTX)]
        public ContextType Context;
        /// <summary>
        /// A null CtId is omitted from the request.
        /// </summary>
        [XmlElement(Namespace=CARDCMN)]
        public string CtId;
        [XmlElement(Namespace=CARDCMN)]
        public CardTypeType CardType;
        /// <summary>
        /// The CardType element is written only when this is true; if it stays false, the request
        /// carries no card type.
        /// </summary>
        [XmlIgnore]
        public bool CardTypeSpecified;
    }

    [XmlType(AnonymousType=true, Namespace=EVT)]
    public partial class GetCardsResponse {
        [XmlElement(Namespace=CONN)]
        public Status Status;
        /// <summary>
        /// The cards are read from a Cards wrapper in the CARD namespace with Card children, and
        /// the field stays null when the wrapper is absent.
        /// </summary>
        [XmlArray(Namespace=CARD), XmlArrayItem("Card", IsNullable=false)]
        public CardInfoType[] Cards;
    }

    [XmlType(Namespace=CARD)]
    public partial class CardInfoType {
        /// <summary>
        /// This card handle is the kind of value that card service calls such as GetPinStatus take
        /// as CardHandle.
        /// </summary>
        [XmlElement(Namespace=CONN)]
        public string CardHandle;
        [XmlElement(Namespace=CARDCMN)]
        public CardTypeType CardType;
        [XmlElement(Namespace=CARDCMN)]
        public string Iccsn;
        [XmlElement(Namespace=CARDCMN)]
        public string CtId;
        public string Kvnr;
    }

    [XmlType(AnonymousType=true, Namespace="http://ws.gematik.de/tel/error/v2.0")]
    public partial class Error {
    }

    // Operations solbetix does not call: the contract names their messages, which carry nothing here.
    public partial class SubscribeRequest { }
    public partial class SubscribeResponse1 { }
    public partial class UnsubscribeRequest { }
    public partial class UnsubscribeResponse1 { }
    public partial class GetSubscriptionRequest { }
    public partial class GetSubscriptionResponse1 { }
    public partial class GetResourceInformationRequest { }
    public partial class GetResourceInformationResponse1 { }
    public partial class GetLeCardsRequest { }
    public partial class GetLeCardsResponse1 { }
    public partial class RenewSubscriptionsRequest { }
    public partial class RenewSubscriptionsResponse1 { }
}
