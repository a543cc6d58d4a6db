namespace CalneLia.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("https://thirdparty.im-services.example/IMKeyDelivery/Service.asmx")]
        public string CalneLia_IMKeyDeliveryService_IMKeyDeliveryService {
            get {
                return ((string)(this["CalneLia_IMKeyDeliveryService_IMKeyDeliveryService"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://services.vendor.example/IMKeyDelivery/Service.asmx")]
        public string CalneLia_IMKeyDeliveryN3_IMKeyDeliveryService {
            get {
                return ((string)(this["CalneLia_IMKeyDeliveryN3_IMKeyDeliveryService"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://www.im-services.example/EvmeriaIMWebsite/Installers/CalneLia.txt")]
        public string VersionUrl {
            get {
                return ((string)(this["VersionUrl"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>10.207.118.98</string>\r\n  <string>10.207.118.237</string>\r\n  <string>10.207.118.187</string>\r\n  <string>10.207.118.99</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection EmisIPs {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["EmisIPs"]));
            }
        }
    }
}
