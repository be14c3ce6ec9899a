namespace Melvanor.Server.SasamatBridge {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class SasamatBridgeClient : System.ServiceModel.ClientBase<ISasamatBridge>, System.IDisposable, ISasamatBridge {
        
        void System.IDisposable.Dispose() {
            if ((this.State == System.ServiceModel.CommunicationState.Faulted)) {
                this.Abort();
                return;
            }
            try {
                this.Close();
            }
            catch (System.Exception) {
                this.Abort();
            }
        }

        public SasamatBridgeClient() {
        }

        public SasamatBridgeClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public SasamatBridgeClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SasamatBridgeClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }

        public SasamatBridgeClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void RequestEvent(string address, eventType type) {
            base.Channel.RequestEvent(address, type);
        }
        
        public void RequestAck(string address, string id, string ackCode) {
            base.Channel.RequestAck(address, id, ackCode);
        }
        
        public void RequestHealth(string address) {
            base.Channel.RequestHealth(address);
        }
        
        public void RequestReport(string address, int reportNumber) {
            base.Channel.RequestReport(address, reportNumber);
        }
        
        public void RequestReportItem(string address, int reportNumber, int itemNumber) {
            base.Channel.RequestReportItem(address, reportNumber, itemNumber);
        }
        
        public TELTATRA.BusinessCore.MessageData.ModuleInfo GetModuleInfo() {
            return base.Channel.GetModuleInfo();
        }
    }
}
