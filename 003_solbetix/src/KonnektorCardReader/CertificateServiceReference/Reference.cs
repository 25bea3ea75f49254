namespace KonnektorCardReader.CertificateServiceReference {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ws.gematik.de/conn/CertificateService/WSDL/v6.0", ConfigurationName="CertificateServiceReference.CertificateServicePortType")]
    public interface CertificateServicePortType {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/CertificateService/v6.0#CheckCertificateExpiration", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/CertificateService/v6.0#CheckCertificateExpiration", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        CheckCertificateExpirationResponse1 CheckCertificateExpiration(CheckCertificateExpirationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/CertificateService/v6.0#CheckCertificateExpiration", ReplyAction="*")]
        System.Threading.Tasks.Task<CheckCertificateExpirationResponse1> CheckCertificateExpirationAsync(CheckCertificateExpirationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/CertificateService/v6.0#ReadCardCertificate", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/CertificateService/v6.0#ReadCardCertificate", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        ReadCardCertificateResponse1 ReadCardCertificate(ReadCardCertificateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/CertificateService/v6.0#ReadCardCertificate", ReplyAction="*")]
        System.Threading.Tasks.Task<ReadCardCertificateResponse1> ReadCardCertificateAsync(ReadCardCertificateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/CertificateService/v6.0#VerifyCertificate", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/CertificateService/v6.0#VerifyCertificate", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        VerifyCertificateResponse1 VerifyCertificate(VerifyCertificateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/CertificateService/v6.0#VerifyCertificate", ReplyAction="*")]
        System.Threading.Tasks.Task<VerifyCertificateResponse1> VerifyCertificateAsync(VerifyCertificateRequest request);
    }
    
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/CertificateServiceCommon/v2.0")]
    public enum ReadCardCertificateCertRef {
        
        [System.Xml.Serialization.XmlEnumAttribute("C.AUT")]
        CAUT,
        
        [System.Xml.Serialization.XmlEnumAttribute("C.ENC")]
        CENC,
        
        [System.Xml.Serialization.XmlEnumAttribute("C.SIG")]
        CSIG,
        
        [System.Xml.Serialization.XmlEnumAttribute("C.QES")]
        CQES,
        
        [System.Xml.Serialization.XmlEnumAttribute("C.QES-AC1")]
        CQESAC1,
        
        [System.Xml.Serialization.XmlEnumAttribute("C.QES-AC2")]
        CQESAC2,
        
        [System.Xml.Serialization.XmlEnumAttribute("C.QES-AC3")]
        CQESAC3,
    }
    
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/ConnectorCommon/v5.0")]
    public enum Result {
        
        OK,
        
        Warning,
    }
    
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/CertificateService/v6.0")]
    public enum VerificationResultType {
        
        VALID,
        
        INCONCLUSIVE,
        
        INVALID,
    }
}
