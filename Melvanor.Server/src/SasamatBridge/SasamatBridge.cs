namespace Melvanor.Server.SasamatBridge {
    using System.Runtime.Serialization;
    using System;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Melvanor.ServiceModel.Server", ConfigurationName="SasamatBridge.ISasamatBridge")]
    public interface ISasamatBridge {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Melvanor.ServiceModel.Server/ISasamatBridge/RequestEvent", ReplyAction="http://Melvanor.ServiceModel.Server/ISasamatBridge/RequestEventResponse")]
        void RequestEvent(string address, Melvanor.Server.SasamatBridge.eventType type);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Melvanor.ServiceModel.Server/ISasamatBridge/RequestAck", ReplyAction="http://Melvanor.ServiceModel.Server/ISasamatBridge/RequestAckResponse")]
        void RequestAck(string address, string id, string ackCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Melvanor.ServiceModel.Server/ISasamatBridge/RequestHealth", ReplyAction="http://Melvanor.ServiceModel.Server/ISasamatBridge/RequestHealthResponse")]
        void RequestHealth(string address);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Melvanor.ServiceModel.Server/ISasamatBridge/RequestReport", ReplyAction="http://Melvanor.ServiceModel.Server/ISasamatBridge/RequestReportResponse")]
        void RequestReport(string address, int reportNumber);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Melvanor.ServiceModel.Server/ISasamatBridge/RequestReportItem", ReplyAction="http://Melvanor.ServiceModel.Server/ISasamatBridge/RequestReportItemResponse")]
        void RequestReportItem(string address, int reportNumber, int itemNumber);

        [System.ServiceModel.OperationContractAttribute(Action="http://Melvanor.ServiceModel.Server/ISasamatBridge/GetModuleInfo", ReplyAction="http://Melvanor.ServiceModel.Server/ISasamatBridge/GetModuleInfoResponse")]
        TELTATRA.BusinessCore.MessageData.ModuleInfo GetModuleInfo();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="eventType", Namespace="http://schemas.datacontract.org/2004/07/Mobile_911_Bridge")]
    public enum eventType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ALL = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ACTIVE = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UNACKED = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ACTIVE_UNACKED = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        INACTIVE_UNACKED = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ACTIVE_ACKED = 5,
    }

}
