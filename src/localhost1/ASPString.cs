/*
 * Provides a SOAP client proxy for a test web service on the local machine, built on
 * SoapHttpClientProtocol. The constructor sets the URL on the port given by the IISPORTNUMBER
 * argument. TestReturnString calls the service's single parameterless operation synchronously and
 * returns its result as a string. BeginTestReturnString and EndTestReturnString split that call
 * into a start and a completion, which needs the IAsyncResult returned by the start.
 */
namespace localhost1 {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.Web.Services;


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ASPStringSoap", Namespace="http://tempuri.org/")]
    public class ASPString : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public ASPString() {
            // With an IISPORTNUMBER of 8080 the host part becomes localhost:8080.
            this.Url = string.Format("http://localhost:{0}/autodeskDM/Services/TestASPNet.asmx", BSFrame.Arguments.Instance.GetValue(string.Empty, "IISPORTNUMBER"));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/TestReturnString", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string TestReturnString() {
            object[] results = this.Invoke("TestReturnString", new object[0]);
            // The wrapped response carries one value at index 0, and the cast throws if that value
            // is not a string.
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginTestReturnString(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("TestReturnString", new object[0], callback, asyncState);
        }
        
        public string EndTestReturnString(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
    }
}
