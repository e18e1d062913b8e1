/*
 * SOAP client for two operations of SharePoint's taxonomy web service. Each is sent through
 * SoapHttpClientProtocol.Invoke as a document/literal wrapped request. Every method packs its
 * arguments into an object array in parameter order and reads its results back out of the returned
 * array by position.
 */
namespace SPImportHelper.termsservice {
    using System.Web.Services.Protocols;
    
    
    /// <summary>
    /// SOAP client of SharePoint's taxonomy web service (TaxonomyClientService).
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="Taxonomy web serviceSoap", Namespace="http://schemas.microsoft.com/sharepoint/taxonomy/soap/")]
    public partial class Taxonomywebservice : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public Taxonomywebservice() {
            // The default endpoint comes from the project settings. A caller that needs another
            // site sets Url after construction and before the first call.
            this.Url = global::SPImportHelper.Properties.Settings.Default.SPImportHelper_termsservice_Taxonomy_x0020_web_x0020_service;
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://schemas.microsoft.com/sharepoint/taxonomy/soap/GetTermSets", RequestNamespace="http://schemas.microsoft.com/sharepoint/taxonomy/soap/", ResponseNamespace="http://schemas.microsoft.com/sharepoint/taxonomy/soap/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetTermSets(string sharedServiceIds, string termSetIds, int lcid, string clientTimeStamps, string clientVersions, out string serverTermSetTimeStampXml) {
            // Invoke serializes the array by position against this method's parameters, so the
            // element order must match the signature.
            object[] results = this.Invoke("GetTermSets", new object[] {
                        sharedServiceIds,
                        termSetIds,
                        lcid,
                        clientTimeStamps,
                        clientVersions});
            // The return value comes first in the result array and out parameters follow in order,
            // so results[1] is serverTermSetTimeStampXml.
            serverTermSetTimeStampXml = ((string)(results[1]));
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://schemas.microsoft.com/sharepoint/taxonomy/soap/AddTerms", RequestNamespace="http://schemas.microsoft.com/sharepoint/taxonomy/soap/", ResponseNamespace="http://schemas.microsoft.com/sharepoint/taxonomy/soap/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string AddTerms(System.Guid sharedServiceId, System.Guid termSetId, int lcid, string newTerms) {
            object[] results = this.Invoke("AddTerms", new object[] {
                        sharedServiceId,
                        termSetId,
                        lcid,
                        newTerms});
            // AddTerms has no out parameter, so only results[0] carries data.
            return ((string)(results[0]));
        }
    }
}
