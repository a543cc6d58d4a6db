using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Evmeria.Lornelin.IM1.EMIS.KeyDeliveryClient
{
    /// <summary>
    /// Client of the key delivery web service (SOAP 1.1); its address is set from the configuration.
    /// </summary>
    [WebServiceBinding(Name = "IMKeyDeliveryServiceSoap", Namespace = "http://tempuri.org/")]
    public class IMKeyDeliveryService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/GetAgreementKey", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public AgreementKey GetAgreementKey(string practiceCode)
        {
            return (AgreementKey)Invoke("GetAgreementKey", new object[] { practiceCode })[0];
        }
    }

    /// <summary>A practice's agreement GUID and its private key (OpenPGP secret key ring).</summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    public class AgreementKey
    {
        public string AgreementGUID { get; set; }

        public byte[] PrivateKey { get; set; }
    }
}
