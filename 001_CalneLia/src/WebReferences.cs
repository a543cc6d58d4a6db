// Client proxies of the two web references (the IMKeyDelivery asmx service, reached over two
// networks): only ReportInstallResult, which Update calls. Each takes its Url from a setting.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace CalneLia.IMKeyDeliveryService
{
    [WebServiceBinding(Name = "IMKeyDeliveryServiceSoap", Namespace = "http://tempuri.org/")]
    public partial class IMKeyDeliveryService : SoapHttpClientProtocol
    {
        public IMKeyDeliveryService()
        {
            this.Url = global::CalneLia.Properties.Settings.Default.CalneLia_IMKeyDeliveryService_IMKeyDeliveryService;
        }

        [SoapDocumentMethod("http://tempuri.org/ReportInstallResult", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string ReportInstallResult(string natCode, int clinSysID, string installerVersion, bool result, string installMessage)
        {
            object[] results = this.Invoke("ReportInstallResult", new object[] { natCode, clinSysID, installerVersion, result, installMessage });
            return ((string)(results[0]));
        }
    }
}

namespace CalneLia.IMKeyDeliveryN3
{
    [WebServiceBinding(Name = "IMKeyDeliveryServiceSoap", Namespace = "http://tempuri.org/")]
    public partial class IMKeyDeliveryService : SoapHttpClientProtocol
    {
        public IMKeyDeliveryService()
        {
            this.Url = global::CalneLia.Properties.Settings.Default.CalneLia_IMKeyDeliveryN3_IMKeyDeliveryService;
        }

        [SoapDocumentMethod("http://tempuri.org/ReportInstallResult", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string ReportInstallResult(string natCode, int clinSysID, string installerVersion, bool result, string installMessage)
        {
            object[] results = this.Invoke("ReportInstallResult", new object[] { natCode, clinSysID, installerVersion, result, installMessage });
            return ((string)(results[0]));
        }
    }
}
