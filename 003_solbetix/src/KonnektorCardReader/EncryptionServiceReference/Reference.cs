namespace KonnektorCardReader.EncryptionServiceReference {
    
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
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/EncryptionService/v6.1")]
    public enum ElementType {
        
        [System.Xml.Serialization.XmlEnumAttribute("http://www.w3.org/2001/04/xmlenc#Element")]
        httpwwww3org200104xmlencElement,
        
        [System.Xml.Serialization.XmlEnumAttribute("http://www.w3.org/2001/04/xmlenc#Content")]
        httpwwww3org200104xmlencContent,
    }
}

#pragma warning disable 1591

namespace KonnektorCardReader.EncryptionServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/ConnectorCommon/v5.0")]
    public enum Result1 {
        
        OK,
        
        Warning,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/EncryptionService/v6.1")]
    public enum EncryptionType {
        
        [System.Xml.Serialization.XmlEnumAttribute("http://www.w3.org/TR/xmlenc-core/")]
        httpwwww3orgTRxmlenccore,
        
        [System.Xml.Serialization.XmlEnumAttribute("urn:ietf:rfc:5652")]
        urnietfrfc5652,
        
        [System.Xml.Serialization.XmlEnumAttribute("urn:ietf:rfc:5751")]
        urnietfrfc5751,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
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
}

namespace KonnektorCardReader.EncryptionServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ws.gematik.de/conn/EncryptionService/WSDL/v6.1", ConfigurationName="EncryptionServiceReference.EncryptionServicePortType")]
    public interface EncryptionServicePortType {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/crypt/EncryptionService/v6.1#DecryptDocument", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/crypt/EncryptionService/v6.1#DecryptDocument", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.SignaturePropertiesType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.ManifestType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.UpdatedSignatureType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.SigningTimeInfoType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.DetailType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.VerificationTimeInfoType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.UseVerificationTimeType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.UpdateSignatureInstructionType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.ResponseBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.RequestBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.AttachmentType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.AttributeDesignatorType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.DocumentBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.Property[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.ManifestResult[]))]
        KonnektorCardReader.EncryptionServiceReference.DecryptDocumentResponse1 DecryptDocument(KonnektorCardReader.EncryptionServiceReference.DecryptDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/crypt/EncryptionService/v6.1#DecryptDocument", ReplyAction="*")]
        System.Threading.Tasks.Task<KonnektorCardReader.EncryptionServiceReference.DecryptDocumentResponse1> DecryptDocumentAsync(KonnektorCardReader.EncryptionServiceReference.DecryptDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EncryptionService/v6.1#EncryptDocument", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/EncryptionService/v6.1#EncryptDocument", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.SignaturePropertiesType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.ManifestType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.UpdatedSignatureType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.SigningTimeInfoType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.DetailType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.VerificationTimeInfoType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.UseVerificationTimeType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.UpdateSignatureInstructionType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.ResponseBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.RequestBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.AttachmentType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.AttributeDesignatorType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.DocumentBaseType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.Property[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(KonnektorCardReader.EncryptionServiceReference.ManifestResult[]))]
        KonnektorCardReader.EncryptionServiceReference.EncryptDocumentResponse1 EncryptDocument(KonnektorCardReader.EncryptionServiceReference.EncryptDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EncryptionService/v6.1#EncryptDocument", ReplyAction="*")]
        System.Threading.Tasks.Task<KonnektorCardReader.EncryptionServiceReference.EncryptDocumentResponse1> EncryptDocumentAsync(KonnektorCardReader.EncryptionServiceReference.EncryptDocumentRequest request);
    }
}

#pragma warning restore 1591
