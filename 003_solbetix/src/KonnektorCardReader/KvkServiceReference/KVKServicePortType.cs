#pragma warning disable 1591

namespace KonnektorCardReader.KvkServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ws.gematik.de/conn/vsds/KvkService/v4.0", ConfigurationName="KvkServiceReference.KVKServicePortType")]
    public interface KVKServicePortType {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/vsds/KvkService/v4.0#ReadVDT", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(Error), Action="http://ws.gematik.de/conn/vsds/KvkService/v4.0#ReadVDT", Name="Error", Namespace="http://ws.gematik.de/tel/error/v2.0")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        KonnektorCardReader.KvkServiceReference.ReadKVKResponse1 ReadKVK(KonnektorCardReader.KvkServiceReference.ReadKVKRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ws.gematik.de/conn/vsds/KvkService/v4.0#ReadVDT", ReplyAction="*")]
        System.Threading.Tasks.Task<KonnektorCardReader.KvkServiceReference.ReadKVKResponse1> ReadKVKAsync(KonnektorCardReader.KvkServiceReference.ReadKVKRequest request);
    }
}

#pragma warning restore 1591
