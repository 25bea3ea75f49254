namespace KonnektorCardReader.AuthSignatureServiceReference {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ws.gematik.de/conn/AuthSignatureService/WSDL/v7.4", ConfigurationName="AuthSignatureServiceReference.AuthSignatureServicePortType")]
    public interface AuthSignatureServicePortType {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/SignatureService/v7.4#ExternalAuthenticate", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/SignatureService/v7.4#ExternalAuthenticate", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(DocumentBaseType))]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        ExternalAuthenticateResponse1 ExternalAuthenticate(ExternalAuthenticateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/SignatureService/v7.4#ExternalAuthenticate", ReplyAction="*")]
        System.Threading.Tasks.Task<ExternalAuthenticateResponse1> ExternalAuthenticateAsync(ExternalAuthenticateRequest request);
    }
    
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/2000/09/xmldsig#", IncludeInSchema=false)]
    public enum ItemsChoiceType {
        
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        
        X509CRL,
        
        X509Certificate,
        
        X509IssuerSerial,
        
        X509SKI,
        
        X509SubjectName,
    }
    
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/2000/09/xmldsig#", IncludeInSchema=false)]
    public enum ItemsChoiceType1 {
        
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        
        PGPKeyID,
        
        PGPKeyPacket,
    }
    
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/2000/09/xmldsig#", IncludeInSchema=false)]
    public enum ItemsChoiceType2 {
        
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        
        KeyName,
        
        KeyValue,
        
        MgmtData,
        
        PGPData,
        
        RetrievalMethod,
        
        SPKIData,
        
        X509Data,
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
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/SignatureService/v7.4")]
    public enum SignatureSchemes {
        
        [System.Xml.Serialization.XmlEnumAttribute("RSASSA-PSS")]
        RSASSAPSS,
        
        [System.Xml.Serialization.XmlEnumAttribute("RSASSA-PKCS1-v1_5")]
        RSASSAPKCS1v1_5,
    }
}
