namespace Evmeria.Lornelin.IM1.TPP.Control.ConfigServiceReference1 {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ConfigurationMetaData", Namespace="http://schemas.datacontract.org/2004/07/Evmeria.Centralised.Configuration")]
    [System.SerializableAttribute()]
    public class ConfigurationMetaData : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ControlSourceNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string LocalConfigurationObjectField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PracticeCodeField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ControlSourceName {
            get {
                return this.ControlSourceNameField;
            }
            set {
                if ((object.ReferenceEquals(this.ControlSourceNameField, value) != true)) {
                    this.ControlSourceNameField = value;
                    this.RaisePropertyChanged("ControlSourceName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LocalConfigurationObject {
            get {
                return this.LocalConfigurationObjectField;
            }
            set {
                if ((object.ReferenceEquals(this.LocalConfigurationObjectField, value) != true)) {
                    this.LocalConfigurationObjectField = value;
                    this.RaisePropertyChanged("LocalConfigurationObject");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PracticeCode {
            get {
                return this.PracticeCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.PracticeCodeField, value) != true)) {
                    this.PracticeCodeField = value;
                    this.RaisePropertyChanged("PracticeCode");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ConfigurationManagerClient : System.ServiceModel.ClientBase<IConfigurationManager>, IConfigurationManager {
        
        public ConfigurationManagerClient() {
        }
        
        public ConfigurationManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ConfigurationManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ConfigurationManagerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ConfigurationManagerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string IsConfigurationValid(ConfigurationMetaData localConfig) {
            return base.Channel.IsConfigurationValid(localConfig);
        }
        
        public System.Threading.Tasks.Task<string> IsConfigurationValidAsync(ConfigurationMetaData localConfig) {
            return base.Channel.IsConfigurationValidAsync(localConfig);
        }
    }
}
