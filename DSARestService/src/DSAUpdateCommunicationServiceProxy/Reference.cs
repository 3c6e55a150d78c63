namespace DSAUpdateCommunicationServiceProxy {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SelfUpdateResult", Namespace="http://schemas.datacontract.org/2004/07/DSAServiceCore.WcfModels")]
    public enum SelfUpdateResult : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoUpdateNeeded = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FailedToGetLocalVersion = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FailedToGetServerVersion = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FailedToDownloadFile = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FailedToStartInstaller = 5,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="DSAUpdateCommunicationServiceProxy.IUpdate")]
    public interface IUpdate {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/SelfUpdate", ReplyAction="http://tempuri.org/IUpdate/SelfUpdateResponse")]
        DSAUpdateCommunicationServiceProxy.SelfUpdateResult SelfUpdate();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUpdate/SelfUpdate", ReplyAction="http://tempuri.org/IUpdate/SelfUpdateResponse")]
        System.Threading.Tasks.Task<DSAUpdateCommunicationServiceProxy.SelfUpdateResult> SelfUpdateAsync();
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IUpdateChannel : DSAUpdateCommunicationServiceProxy.IUpdate, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class UpdateClient : System.ServiceModel.ClientBase<DSAUpdateCommunicationServiceProxy.IUpdate>, DSAUpdateCommunicationServiceProxy.IUpdate {
        
        public UpdateClient() {
        }
        
        public UpdateClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public UpdateClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public DSAUpdateCommunicationServiceProxy.SelfUpdateResult SelfUpdate() {
            return base.Channel.SelfUpdate();
        }
        
        public System.Threading.Tasks.Task<DSAUpdateCommunicationServiceProxy.SelfUpdateResult> SelfUpdateAsync() {
            return base.Channel.SelfUpdateAsync();
        }
    }
}
