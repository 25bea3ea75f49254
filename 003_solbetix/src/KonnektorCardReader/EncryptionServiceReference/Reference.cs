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
