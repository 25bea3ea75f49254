using ProductInformation = solbetix.Cardreader.Konnektor.ProductInformation;

namespace KonnektorCardReader.CardTerminalServiceReference {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ws.gematik.de/conn/CardTerminalService/WSDL/v1.1", ConfigurationName="CardTerminalServiceReference.CardTerminalServicePortType")]
    public interface CardTerminalServicePortType {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/CardTerminalService/v1.1#RequestCard", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/CardTerminalService/v1.1#RequestCard", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(AttributeDesignatorType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ProductInformation))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SignaturePropertiesType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ManifestType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(UpdatedSignatureType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SigningTimeInfoType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(DetailType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(VerificationTimeInfoType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(UseVerificationTimeType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(UpdateSignatureInstructionType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ResponseBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(RequestBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(DocumentBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PinResponseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(AttachmentType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ManifestResult[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Property[]))]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        RequestCardResponse1 RequestCard(RequestCardRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/CardTerminalService/v1.1#RequestCard", ReplyAction="*")]
        System.Threading.Tasks.Task<RequestCardResponse1> RequestCardAsync(RequestCardRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/CardTerminalService/v1.1#EjectCard", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/CardTerminalService/v1.1#EjectCard", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(AttributeDesignatorType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ProductInformation))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SignaturePropertiesType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ManifestType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(UpdatedSignatureType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SigningTimeInfoType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(DetailType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(VerificationTimeInfoType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(UseVerificationTimeType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(UpdateSignatureInstructionType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ResponseBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(RequestBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(DocumentBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(PinResponseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(AttachmentType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ManifestResult[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Property[]))]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        EjectCardResponse1 EjectCard(EjectCardRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/CardTerminalService/v1.1#EjectCard", ReplyAction="*")]
        System.Threading.Tasks.Task<EjectCardResponse1> EjectCardAsync(EjectCardRequest request);
    }
    
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/CardServiceCommon/v2.0")]
    public enum CardTypeType {
        
        EGK,
        
        [System.Xml.Serialization.XmlEnumAttribute("HBA-qSig")]
        HBAqSig,
        
        HBA,
        
        [System.Xml.Serialization.XmlEnumAttribute("SMC-B")]
        SMCB,
        
        [System.Xml.Serialization.XmlEnumAttribute("HSM-B")]
        HSMB,
        
        [System.Xml.Serialization.XmlEnumAttribute("SMC-KT")]
        SMCKT,
        
        KVK,
        
        [System.Xml.Serialization.XmlEnumAttribute("ZOD_2.0")]
        ZOD_20,
        
        UNKNOWN,
        
        HBAx,
        
        [System.Xml.Serialization.XmlEnumAttribute("SM-B")]
        SMB,
    }
    
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:oasis:names:tc:SAML:1.0:assertion")]
    public enum DecisionType {
        
        Permit,
        
        Deny,
        
        Indeterminate,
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
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/CardServiceCommon/v2.0")]
    public enum PinResultEnum {
        
        ERROR,
        
        OK,
        
        REJECTED,
        
        WASBLOCKED,
        
        NOWBLOCKED,
        
        TRANSPORT_PIN,
    }
    
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/ConnectorCommon/v5.0")]
    public enum Result {
        
        OK,
        
        Warning,
    }
}
