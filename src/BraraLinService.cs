/*
 * Calls the everyWhere SOAP web service over HTTP. Each method packs its arguments into an object
 * array in declaration order, passes it to Invoke with the operation name, and casts element 0 of
 * the returned array to its result type. The attributes tie every call to the Ns namespace with
 * document/literal wrapped messages, so request and response elements are named after the method
 * and its parameters.
 */
using System.Web.Services;
using System.Web.Services.Protocols;

namespace TVTBooking2.BraraLinService
{
    /// <summary>
    /// Filled from the Ping1 reply by the XML serializer, which maps the response elements onto
    /// these public fields by name.
    /// </summary>
    public class BraraLinResponse
    {
        public string error;
        public string res;
    }

    /// <summary>The client of the everyWhere web service (SOAP 1.1).</summary>
    [WebServiceBinding(Name = "BraraLinService1Soap", Namespace = BraraLinService1.Ns)]
    public class BraraLinService1 : SoapHttpClientProtocol
    {
        /// <summary>
        /// Each SOAP action is this string plus the operation name, e.g. Ns + "Ping1".
        /// </summary>
        public const string Ns = "http://braralin.example/everyWhere/";

        [SoapDocumentMethod(Ns + "Ping1", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public BraraLinResponse Ping1(string password, string company)
        {
            return (BraraLinResponse)Invoke("Ping1", new object[] { password, company })[0];
        }

        [SoapDocumentMethod(Ns + "StartAdminSession", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int StartAdminSession(int companyID)
        {
            return (int)Invoke("StartAdminSession", new object[] { companyID })[0];
        }

        [SoapDocumentMethod(Ns + "genericMethod", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string genericMethod(int com, int val1, int val2, string s1, string s2)
        {
            return (string)Invoke("genericMethod", new object[] { com, val1, val2, s1, s2 })[0];
        }

        [SoapDocumentMethod(Ns + "StopSession1", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void StopSession1(int session)
        {
            Invoke("StopSession1", new object[] { session });
        }
    }
}
