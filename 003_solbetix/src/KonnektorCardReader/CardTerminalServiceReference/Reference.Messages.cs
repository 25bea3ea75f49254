namespace KonnektorCardReader.CardTerminalServiceReference {

    // solbetix calls no operation of this service: the contract names these types, which carry nothing here.
    public partial class RequestCardRequest { }
    public partial class RequestCardResponse1 { }
    public partial class EjectCardRequest { }
    public partial class EjectCardResponse1 { }
    public partial class Error { }
    public partial class AttributeDesignatorType { }
    public partial class SignaturePropertiesType { }
    public partial class ManifestType { }
    public partial class UpdatedSignatureType { }
    public partial class SigningTimeInfoType { }
    public partial class DetailType { }
    public partial class VerificationTimeInfoType { }
    public partial class UseVerificationTimeType { }
    public partial class UpdateSignatureInstructionType { }
    public partial class ResponseBaseType { }
    public partial class RequestBaseType { }
    public partial class DocumentBaseType { }
    public partial class PinResponseType { }
    public partial class AttachmentType { }
    public partial class ManifestResult { }
    public partial class Property { }
}
