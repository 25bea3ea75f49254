namespace KonnektorCardReader.CertificateServiceReference {

    // solbetix calls no operation of this service: the contract names these types, which carry nothing here.
    public partial class CheckCertificateExpirationRequest { }
    public partial class CheckCertificateExpirationResponse1 { }
    public partial class ReadCardCertificateRequest { }
    public partial class ReadCardCertificateResponse1 { }
    public partial class VerifyCertificateRequest { }
    public partial class VerifyCertificateResponse1 { }
    public partial class Error { }
}
