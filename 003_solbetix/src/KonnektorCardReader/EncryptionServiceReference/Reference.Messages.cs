namespace KonnektorCardReader.EncryptionServiceReference {

    // solbetix calls no operation of this service: the contract names these types, which carry nothing here.
    public partial class DecryptDocumentRequest { }
    public partial class DecryptDocumentResponse1 { }
    public partial class EncryptDocumentRequest { }
    public partial class EncryptDocumentResponse1 { }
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
    public partial class AttachmentType { }
    public partial class ManifestResult { }
    public partial class Property { }
}
