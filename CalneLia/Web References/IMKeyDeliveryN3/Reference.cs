/*
 * SOAP client for a single web method, ReportInstallResult. Its endpoint comes from the
 * CalneLia_IMKeyDeliveryN3_IMKeyDeliveryService application setting, read in the constructor. The
 * method sends its five arguments as one wrapped document-literal request and returns the reply's
 * single string result.
 */
namespace CalneLia.IMKeyDeliveryN3 {
    
    
    [System.Web.Services.WebServiceBindingAttribute(Name="IMKeyDeliveryServiceSoap", Namespace="http://tempuri.org/")]
    public partial class IMKeyDeliveryService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public IMKeyDeliveryService() {
            // Url is read once, so an instance keeps this address; CalneLiaTests redirects it by
            // editing CalneLia.exe.config before the process starts.
            this.Url = global::CalneLia.Properties.Settings.Default.CalneLia_IMKeyDeliveryN3_IMKeyDeliveryService;
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ReportInstallResult", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ReportInstallResult(string natCode, int clinSysID, string installerVersion, bool result, string installMessage) {
            // Invoke matches this array to the method's parameters by position, so the order must
            // stay natCode, clinSysID, installerVersion, result, installMessage.
            object[] results = this.Invoke("ReportInstallResult", new object[] {
                        natCode,
                        clinSysID,
                        installerVersion,
                        result,
                        installMessage});
            // Element 0 is the return value; there are no out parameters, so nothing else comes
            // back.
            return ((string)(results[0]));
        }
    }
}
