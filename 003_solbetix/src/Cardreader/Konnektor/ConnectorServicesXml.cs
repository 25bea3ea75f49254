namespace solbetix.Cardreader.Konnektor;

// 
// Dieser Quellcode wurde automatisch generiert von xsd, Version=4.6.1055.0.
//

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/ServiceDirectory/v3.1")]
[System.Xml.Serialization.XmlRootAttribute(Namespace="http://ws.gematik.de/conn/ServiceDirectory/v3.1", IsNullable=false)]
public partial class ConnectorServices {
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Namespace="http://ws.gematik.de/int/version/ProductInformation/v1.1")]
    public ProductInformation ProductInformation;
    
    /// <remarks/>
    public bool TLSMandatory;
    
    /// <remarks/>
    public bool ClientAutMandatory;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlArrayAttribute(Namespace="http://ws.gematik.de/conn/ServiceInformation/v2.0")]
    [System.Xml.Serialization.XmlArrayItemAttribute("Service", IsNullable=false)]
    public ServiceType[] ServiceInformation;
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/int/version/ProductInformation/v1.1")]
[System.Xml.Serialization.XmlRootAttribute(Namespace="http://ws.gematik.de/int/version/ProductInformation/v1.1", IsNullable=false)]
public partial class ProductInformation {
    
    /// <remarks/>
    public System.DateTime InformationDate;
    
    /// <remarks/>
    public ProductTypeInformation ProductTypeInformation;
    
    /// <remarks/>
    public ProductIdentification ProductIdentification;
    
    /// <remarks/>
    public ProductMiscellaneous ProductMiscellaneous;
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/int/version/ProductInformation/v1.1")]
public partial class ProductTypeInformation {
    
    /// <remarks/>
    public string ProductType;
    
    /// <remarks/>
    public string ProductTypeVersion;
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/ServiceInformation/v2.0")]
public partial class WSDLLocationType {
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
    public string Location;
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/ServiceInformation/v2.0")]
public partial class EndpointType {
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
    public string Location;
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/ServiceInformation/v2.0")]
public partial class VersionType {
    
    /// <remarks/>
    public string Abstract;
    
    /// <remarks/>
    public EndpointType Endpoint;
    
    /// <remarks/>
    public EndpointType EndpointTLS;
    
    /// <remarks/>
    public WSDLLocationType WSDL;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
    public string TargetNamespace;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string Version;
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/ServiceInformation/v2.0")]
public partial class ServiceType {
    
    /// <remarks/>
    public string Abstract;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlArrayItemAttribute("Version", IsNullable=false)]
    public VersionType[] Versions;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string Name;
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/int/version/ProductInformation/v1.1")]
public partial class ProductMiscellaneous {
    
    /// <remarks/>
    public string ProductVendorName;
    
    /// <remarks/>
    public string ProductName;
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/int/version/ProductInformation/v1.1")]
public partial class ProductVersionLocal {
    
    /// <remarks/>
    public string HWVersion;
    
    /// <remarks/>
    public string FWVersion;
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/int/version/ProductInformation/v1.1")]
public partial class ProductVersion {
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("Central", typeof(string))]
    [System.Xml.Serialization.XmlElementAttribute("Local", typeof(ProductVersionLocal))]
    public object Item;
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/int/version/ProductInformation/v1.1")]
public partial class ProductIdentification {
    
    /// <remarks/>
    public string ProductVendorID;
    
    /// <remarks/>
    public string ProductCode;
    
    /// <remarks/>
    public ProductVersion ProductVersion;
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/ServiceInformation/v2.0")]
[System.Xml.Serialization.XmlRootAttribute("ServiceInformation", Namespace="http://ws.gematik.de/conn/ServiceInformation/v2.0", IsNullable=false)]
public partial class ServicesType {
    
    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("Service")]
    public ServiceType[] Service;
}
