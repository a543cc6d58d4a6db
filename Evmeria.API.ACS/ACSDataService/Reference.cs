namespace Evmeria.API.ACS.ACSDataService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="DataFile", Namespace="http://schemas.datacontract.org/2004/07/LetoReportingService")]
    [System.SerializableAttribute()]
    public partial class DataFile : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[] DataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FilenameField;
        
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
        public byte[] Data {
            get {
                return this.DataField;
            }
            set {
                if ((object.ReferenceEquals(this.DataField, value) != true)) {
                    this.DataField = value;
                    this.RaisePropertyChanged("Data");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Filename {
            get {
                return this.FilenameField;
            }
            set {
                if ((object.ReferenceEquals(this.FilenameField, value) != true)) {
                    this.FilenameField = value;
                    this.RaisePropertyChanged("Filename");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class ACSDataServiceClient : System.ServiceModel.ClientBase<Evmeria.API.ACS.ACSDataService.IACSDataService>, Evmeria.API.ACS.ACSDataService.IACSDataService {
        
        public ACSDataServiceClient() {
        }
        
        public ACSDataServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ACSDataServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ACSDataServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ACSDataServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public byte[] GetNextFileData(object practice, object secret) {
            return base.Channel.GetNextFileData(practice, secret);
        }
        
        public Evmeria.API.ACS.ACSDataService.DataFile GetNextFileDataV2(object practice, object secret) {
            return base.Channel.GetNextFileDataV2(practice, secret);
        }
        
        public bool Success(object practice, object secret, object file) {
            return base.Channel.Success(practice, secret, file);
        }
        
        public bool Failure(object practice, object secret, object file) {
            return base.Channel.Failure(practice, secret, file);
        }
    }
}

namespace Evmeria.API.ACS.ACSDataService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ACSDataService.IACSDataService")]
    public interface IACSDataService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IACSDataService/GetNextFileData", ReplyAction="http://tempuri.org/IACSDataService/GetNextFileDataResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Evmeria.API.ACS.ACSDataService.DataFile))]
        byte[] GetNextFileData(object practice, object secret);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IACSDataService/GetNextFileDataV2", ReplyAction="http://tempuri.org/IACSDataService/GetNextFileDataV2Response")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Evmeria.API.ACS.ACSDataService.DataFile))]
        Evmeria.API.ACS.ACSDataService.DataFile GetNextFileDataV2(object practice, object secret);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IACSDataService/Success", ReplyAction="http://tempuri.org/IACSDataService/SuccessResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Evmeria.API.ACS.ACSDataService.DataFile))]
        bool Success(object practice, object secret, object file);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IACSDataService/Failure", ReplyAction="http://tempuri.org/IACSDataService/FailureResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Evmeria.API.ACS.ACSDataService.DataFile))]
        bool Failure(object practice, object secret, object file);
    }
}
