namespace KonnektorCardReader.AuthSignatureServiceReference {

    // solbetix calls no operation of this service: the contract names these types, which carry nothing here.
    public partial class ExternalAuthenticateRequest { }
    public partial class ExternalAuthenticateResponse1 { }
    public partial class Error { }
    public partial class DocumentBaseType { }
}
