#pragma warning disable 1591

namespace KonnektorCardReader.EventServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/ConnectorCommon/v5.0")]
    public enum Result {
        
        OK,
        
        Warning,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/ConnectorCommon/v5.0")]
    public enum ConnectorVPNSISStatusConnectionStatus {
        
        Online,
        
        Offline,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/ConnectorCommon/v5.0")]
    public enum ConnectorVPNTIStatusConnectionStatus {
        
        Online,
        
        Offline,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/ConnectorCommon/v5.0")]
    public enum ErrorStateType {
        
        Operation,
        
        Security,
        
        Infrastructure,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://ws.gematik.de/conn/ConnectorCommon/v5.0")]
    public enum ErrorStateSeverity {
        
        Fatal,
        
        Error,
        
        Warning,
        
        Info,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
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
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/EventService/v7.2", IncludeInSchema=false)]
    public enum ItemChoiceType {
        
        EventTo,
        
        SubscriptionID,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3190.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://ws.gematik.de/conn/CardTerminalInfo/v8.0", IncludeInSchema=false)]
    public enum ItemChoiceType1 {
        
        IPV4Address,
        
        IPV6Address,
    }
}


namespace KonnektorCardReader.EventServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ws.gematik.de/conn/EventService/WSDL/v7.2", ConfigurationName="EventServiceReference.EventServicePortType")]
    public interface EventServicePortType {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#Subscribe", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/EventService/v7.2#Subscribe", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        KonnektorCardReader.EventServiceReference.SubscribeResponse1 Subscribe(KonnektorCardReader.EventServiceReference.SubscribeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#Subscribe", ReplyAction="*")]
        System.Threading.Tasks.Task<KonnektorCardReader.EventServiceReference.SubscribeResponse1> SubscribeAsync(KonnektorCardReader.EventServiceReference.SubscribeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#Unsubscribe", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/EventService/v7.2#Unsubscribe", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        KonnektorCardReader.EventServiceReference.UnsubscribeResponse1 Unsubscribe(KonnektorCardReader.EventServiceReference.UnsubscribeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#Unsubscribe", ReplyAction="*")]
        System.Threading.Tasks.Task<KonnektorCardReader.EventServiceReference.UnsubscribeResponse1> UnsubscribeAsync(KonnektorCardReader.EventServiceReference.UnsubscribeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#GetSubscription", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/EventService/v7.2#GetSubscription", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        KonnektorCardReader.EventServiceReference.GetSubscriptionResponse1 GetSubscription(KonnektorCardReader.EventServiceReference.GetSubscriptionRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#GetSubscription", ReplyAction="*")]
        System.Threading.Tasks.Task<KonnektorCardReader.EventServiceReference.GetSubscriptionResponse1> GetSubscriptionAsync(KonnektorCardReader.EventServiceReference.GetSubscriptionRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#GetResourceInformation", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/EventService/v7.2#GetResourceInformation", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        KonnektorCardReader.EventServiceReference.GetResourceInformationResponse1 GetResourceInformation(KonnektorCardReader.EventServiceReference.GetResourceInformationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#GetResourceInformation", ReplyAction="*")]
        System.Threading.Tasks.Task<KonnektorCardReader.EventServiceReference.GetResourceInformationResponse1> GetResourceInformationAsync(KonnektorCardReader.EventServiceReference.GetResourceInformationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#GetCardTerminals", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/EventService/v7.2#GetCardTerminals", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        KonnektorCardReader.EventServiceReference.GetCardTerminalsResponse1 GetCardTerminals(KonnektorCardReader.EventServiceReference.GetCardTerminalsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#GetCardTerminals", ReplyAction="*")]
        System.Threading.Tasks.Task<KonnektorCardReader.EventServiceReference.GetCardTerminalsResponse1> GetCardTerminalsAsync(KonnektorCardReader.EventServiceReference.GetCardTerminalsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#GetCards", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/EventService/v7.2#GetCards", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        KonnektorCardReader.EventServiceReference.GetCardsResponse1 GetCards(KonnektorCardReader.EventServiceReference.GetCardsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#GetCards", ReplyAction="*")]
        System.Threading.Tasks.Task<KonnektorCardReader.EventServiceReference.GetCardsResponse1> GetCardsAsync(KonnektorCardReader.EventServiceReference.GetCardsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#GetLeCards", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/EventService/v7.2#GetLeCards", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        KonnektorCardReader.EventServiceReference.GetLeCardsResponse1 GetLeCards(KonnektorCardReader.EventServiceReference.GetLeCardsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#GetLeCards", ReplyAction="*")]
        System.Threading.Tasks.Task<KonnektorCardReader.EventServiceReference.GetLeCardsResponse1> GetLeCardsAsync(KonnektorCardReader.EventServiceReference.GetLeCardsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#RenewSubscriptions", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/EventService/v7.2#RenewSubscriptions", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        KonnektorCardReader.EventServiceReference.RenewSubscriptionsResponse1 RenewSubscriptions(KonnektorCardReader.EventServiceReference.RenewSubscriptionsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/EventService/v7.2#RenewSubscriptions", ReplyAction="*")]
        System.Threading.Tasks.Task<KonnektorCardReader.EventServiceReference.RenewSubscriptionsResponse1> RenewSubscriptionsAsync(KonnektorCardReader.EventServiceReference.RenewSubscriptionsRequest request);
    }
}

#pragma warning restore 1591
