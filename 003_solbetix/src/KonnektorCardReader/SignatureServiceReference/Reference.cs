#pragma warning disable 1591

namespace KonnektorCardReader.SignatureServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/ConnectorCommon/v5.0")]
    public enum Result1 {
        
        OK,
        
        Warning,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/CertificateServiceCommon/v2.0")]
    public enum CertRefEnum {
        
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
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/01903/v1.3.2#")]
    public enum QualifierType {
        
        OIDAsURI,
        
        OIDAsURN,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/02231/v2#", IncludeInSchema=false)]
    public enum ItemChoiceType {
        
        Other,
        
        X509Certificate,
        
        X509SKI,
        
        X509SubjectName,
        
        [System.Xml.Serialization.XmlEnumAttribute("http://www.w3.org/2000/09/xmldsig#:KeyValue")]
        KeyValue,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://uri.etsi.org/01903/v1.3.2#", IncludeInSchema=false)]
    public enum ItemsChoiceType3 {
        
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        
        ArchiveTimeStamp,
        
        AttrAuthoritiesCertValues,
        
        AttributeCertificateRefs,
        
        AttributeRevocationRefs,
        
        AttributeRevocationValues,
        
        CertificateValues,
        
        CompleteCertificateRefs,
        
        CompleteRevocationRefs,
        
        CounterSignature,
        
        RefsOnlyTimeStamp,
        
        RevocationValues,
        
        SigAndRefsTimeStamp,
        
        SignatureTimeStamp,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:oasis:names:tc:dss-x:1.0:profiles:verificationreport:schema#", IncludeInSchema=false)]
    public enum ItemsChoiceType8 {
        
        [System.Xml.Serialization.XmlEnumAttribute("http://uri.etsi.org/01903/v1.3.2#:AttributeCertificateRefs")]
        AttributeCertificateRefs,
        
        [System.Xml.Serialization.XmlEnumAttribute("http://uri.etsi.org/01903/v1.3.2#:AttributeRevocationRefs")]
        AttributeRevocationRefs,
        
        [System.Xml.Serialization.XmlEnumAttribute("http://uri.etsi.org/01903/v1.3.2#:CompleteCertificateRefs")]
        CompleteCertificateRefs,
        
        [System.Xml.Serialization.XmlEnumAttribute("http://uri.etsi.org/01903/v1.3.2#:CompleteRevocationRefs")]
        CompleteRevocationRefs,
        
        ArchiveTimeStamp,
        
        AttrAuthoritiesCertValues,
        
        AttributeRevocationValues,
        
        CertificateValues,
        
        CounterSignature,
        
        RefsOnlyTimeStamp,
        
        RevocationValues,
        
        SigAndRefsTimeStamp,
        
        SignatureTimeStamp,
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
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/2001/04/xmlenc#", IncludeInSchema=false)]
    public enum ItemsChoiceType4 {
        
        DataReference,
        
        KeyReference,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:oasis:names:tc:SAML:1.0:assertion")]
    public enum DecisionType {
        
        Permit,
        
        Deny,
        
        Indeterminate,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName="DecisionType", Namespace="urn:oasis:names:tc:SAML:2.0:assertion")]
    public enum DecisionType1 {
        
        Permit,
        
        Deny,
        
        Indeterminate,
    }
}

#pragma warning restore 1591
