namespace DSACommunicationServiceProxy {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="InstallDetail", Namespace="http://schemas.datacontract.org/2004/07/DSAServiceCore.WcfModels")]
    [System.SerializableAttribute()]
    public class InstallDetail : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CommandParametersField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DownloadDirectoryField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FileHashField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FileNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long FileSizeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string HardwareSignatureField;
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CommandParameters {
            get {
                return this.CommandParametersField;
            }
            set {
                this.CommandParametersField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DownloadDirectory {
            get {
                return this.DownloadDirectoryField;
            }
            set {
                this.DownloadDirectoryField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileHash {
            get {
                return this.FileHashField;
            }
            set {
                this.FileHashField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileName {
            get {
                return this.FileNameField;
            }
            set {
                this.FileNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long FileSize {
            get {
                return this.FileSizeField;
            }
            set {
                this.FileSizeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string HardwareSignature {
            get {
                return this.HardwareSignatureField;
            }
            set {
                this.HardwareSignatureField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="AutoDetectDetails", Namespace="http://schemas.datacontract.org/2004/07/DSAServiceCore.WcfModels")]
    [System.SerializableAttribute()]
    public class AutoDetectDetails : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int AvailableUpdatesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long TicksField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool UserInitiatedScanField;
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int AvailableUpdates {
            get {
                return this.AvailableUpdatesField;
            }
            set {
                this.AvailableUpdatesField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long Ticks {
            get {
                return this.TicksField;
            }
            set {
                this.TicksField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UserInitiatedScan {
            get {
                return this.UserInitiatedScanField;
            }
            set {
                this.UserInitiatedScanField = value;
            }
        }
    }
}

namespace DSACommunicationServiceProxy {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class DsaClient : System.ServiceModel.ClientBase<DSACommunicationServiceProxy.IDsa>, DSACommunicationServiceProxy.IDsa, System.IDisposable {
        
        public DsaClient() {
        }
        
        public DsaClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public DsaClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public DsaClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public DsaClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void SetLogDirectorySetting(string value) {
            base.Channel.SetLogDirectorySetting(value);
        }
        
        public System.Threading.Tasks.Task SetLogDirectorySettingAsync(string value) {
            return base.Channel.SetLogDirectorySettingAsync(value);
        }
        
        public void SetDownloadDirectorySetting(string value) {
            base.Channel.SetDownloadDirectorySetting(value);
        }
        
        public System.Threading.Tasks.Task SetDownloadDirectorySettingAsync(string value) {
            return base.Channel.SetDownloadDirectorySettingAsync(value);
        }
        
        public void SetConcurrentDownloadsSetting(int value) {
            base.Channel.SetConcurrentDownloadsSetting(value);
        }
        
        public System.Threading.Tasks.Task SetConcurrentDownloadsSettingAsync(int value) {
            return base.Channel.SetConcurrentDownloadsSettingAsync(value);
        }
        
        public void SetAutoCheckScanFrequencySetting(AutoCheckScanFrequency value) {
            base.Channel.SetAutoCheckScanFrequencySetting(value);
        }
        
        public System.Threading.Tasks.Task SetAutoCheckScanFrequencySettingAsync(AutoCheckScanFrequency value) {
            return base.Channel.SetAutoCheckScanFrequencySettingAsync(value);
        }
        
        public void SetLanguageSetting(LanguageSetting value) {
            base.Channel.SetLanguageSetting(value);
        }
        
        public System.Threading.Tasks.Task SetLanguageSettingAsync(LanguageSetting value) {
            return base.Channel.SetLanguageSettingAsync(value);
        }
        
        public void SetSourceEnvironmentSetting(SourceEnvironment value) {
            base.Channel.SetSourceEnvironmentSetting(value);
        }
        
        public System.Threading.Tasks.Task SetSourceEnvironmentSettingAsync(SourceEnvironment value) {
            return base.Channel.SetSourceEnvironmentSettingAsync(value);
        }
        
        public void SetOverrideIntelDetectionSetting(bool value) {
            base.Channel.SetOverrideIntelDetectionSetting(value);
        }
        
        public System.Threading.Tasks.Task SetOverrideIntelDetectionSettingAsync(bool value) {
            return base.Channel.SetOverrideIntelDetectionSettingAsync(value);
        }
        
        public void SetSessionDownloadDirectory(ulong sessionId, string downloadDirectory) {
            base.Channel.SetSessionDownloadDirectory(sessionId, downloadDirectory);
        }
        
        public System.Threading.Tasks.Task SetSessionDownloadDirectoryAsync(ulong sessionId, string downloadDirectory) {
            return base.Channel.SetSessionDownloadDirectoryAsync(sessionId, downloadDirectory);
        }
        
        public DSACommunicationServiceProxy.InstallDetail GetInstallDetail(ulong sessionId, int recordId) {
            return base.Channel.GetInstallDetail(sessionId, recordId);
        }
        
        public System.Threading.Tasks.Task<DSACommunicationServiceProxy.InstallDetail> GetInstallDetailAsync(ulong sessionId, int recordId) {
            return base.Channel.GetInstallDetailAsync(sessionId, recordId);
        }
        
        public void SetArchiveExtractPath(ulong sessionId, int recordId, string extractPath) {
            base.Channel.SetArchiveExtractPath(sessionId, recordId, extractPath);
        }
        
        public System.Threading.Tasks.Task SetArchiveExtractPathAsync(ulong sessionId, int recordId, string extractPath) {
            return base.Channel.SetArchiveExtractPathAsync(sessionId, recordId, extractPath);
        }
        
        public DSACommunicationServiceProxy.AutoDetectDetails GetLastScanDetails() {
            return base.Channel.GetLastScanDetails();
        }
        
        public System.Threading.Tasks.Task<DSACommunicationServiceProxy.AutoDetectDetails> GetLastScanDetailsAsync() {
            return base.Channel.GetLastScanDetailsAsync();
        }
        
        void System.IDisposable.Dispose() {
            this.Dispose(true);
        }
        
        protected virtual void Dispose(bool disposing) {
            if (!disposing) {
                return;
            }
            try {
                if (this.State != System.ServiceModel.CommunicationState.Faulted) {
                    this.Close();
                }
            }
            finally {
                if (this.State != System.ServiceModel.CommunicationState.Closed) {
                    this.Abort();
                }
            }
        }
        
        ~DsaClient() {
            this.Dispose(false);
        }
    }
}
