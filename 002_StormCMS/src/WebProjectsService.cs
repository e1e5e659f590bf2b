#pragma warning disable 1591

namespace StormCMS {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    using System.Data;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("SharpDevelop", "5.0.0.4516-Beta 5-3e5b969d")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="WebProjectsServiceSoap", Namespace="http://www.WebProjectsService.example")]
    public class WebProjectsService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public WebProjectsService() {
            this.Url = System.Web.Configuration.WebConfigurationManager.AppSettings["WebProjectsUrl"] ?? "https://webprojects.vendor.example:12443/service/webprojectsservice.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.WebProjectsService.example/Login", RequestNamespace="http://www.WebProjectsService.example", ResponseNamespace="http://www.WebProjectsService.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int Login(int id, string secure) {
            object[] results = this.Invoke("Login", new object[] {
                        id,
                        secure});
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginLogin(int id, string secure, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Login", new object[] {
                        id,
                        secure}, callback, asyncState);
        }
        
        /// <remarks/>
        public int EndLogin(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.WebProjectsService.example/GetBackup", RequestNamespace="http://www.WebProjectsService.example", ResponseNamespace="http://www.WebProjectsService.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] GetBackup(int id, int projectId) {
            object[] results = this.Invoke("GetBackup", new object[] {
                        id,
                        projectId});
            return ((byte[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetBackup(int id, int projectId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetBackup", new object[] {
                        id,
                        projectId}, callback, asyncState);
        }
        
        /// <remarks/>
        public byte[] EndGetBackup(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((byte[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.WebProjectsService.example/GetGlobalList", RequestNamespace="http://www.WebProjectsService.example", ResponseNamespace="http://www.WebProjectsService.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable GetGlobalList(int id, string name) {
            object[] results = this.Invoke("GetGlobalList", new object[] {
                        id,
                        name});
            return ((System.Data.DataTable)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetGlobalList(int id, string name, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetGlobalList", new object[] {
                        id,
                        name}, callback, asyncState);
        }
        
        /// <remarks/>
        public System.Data.DataTable EndGetGlobalList(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((System.Data.DataTable)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.WebProjectsService.example/CheckLicence", RequestNamespace="http://www.WebProjectsService.example", ResponseNamespace="http://www.WebProjectsService.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckLicence(string licence, out string code) {
            object[] results = this.Invoke("CheckLicence", new object[] {
                        licence});
            code = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginCheckLicence(string licence, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("CheckLicence", new object[] {
                        licence}, callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndCheckLicence(System.IAsyncResult asyncResult, out string code) {
            object[] results = this.EndInvoke(asyncResult);
            code = ((string)(results[1]));
            return ((bool)(results[0]));
        }
    }
}

#pragma warning restore 1591
