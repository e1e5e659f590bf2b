namespace StormCMS.meteoonline {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SoapSoap", Namespace="http://tempuri.org/")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(StationField[]))]
    public class Soap : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback AddDataOperationCompleted;

        private System.Threading.SendOrPostCallback LastDateOperationCompleted;

        private System.Threading.SendOrPostCallback GetCurrentDataOperationCompleted;

        private bool useDefaultCredentialsSetExplicitly;

        public Soap() {
            this.Url = "http://www.meteoonline.cz/webservice/default.asmx";
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event AddDataCompletedEventHandler AddDataCompleted;
        
        public event LastDateCompletedEventHandler LastDateCompleted;
        
        public event GetCurrentDataCompletedEventHandler GetCurrentDataCompleted;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/AddData", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int AddData(int userid, string password, System.DateTime date, int stationId, string data) {
            object[] results = this.Invoke("AddData", new object[] {
                        userid,
                        password,
                        date,
                        stationId,
                        data});
            return ((int)(results[0]));
        }
        
        public void AddDataAsync(int userid, string password, System.DateTime date, int stationId, string data) {
            this.AddDataAsync(userid, password, date, stationId, data, null);
        }
        
        public void AddDataAsync(int userid, string password, System.DateTime date, int stationId, string data, object userState) {
            if ((this.AddDataOperationCompleted == null)) {
                this.AddDataOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddDataOperationCompleted);
            }
            this.InvokeAsync("AddData", new object[] {
                        userid,
                        password,
                        date,
                        stationId,
                        data}, this.AddDataOperationCompleted, userState);
        }
        
        private void OnAddDataOperationCompleted(object arg) {
            if ((this.AddDataCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddDataCompleted(this, new AddDataCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/LastDate", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.DateTime LastDate(int userid, string password, int stationId) {
            object[] results = this.Invoke("LastDate", new object[] {
                        userid,
                        password,
                        stationId});
            return ((System.DateTime)(results[0]));
        }
        
        public void LastDateAsync(int userid, string password, int stationId) {
            this.LastDateAsync(userid, password, stationId, null);
        }
        
        public void LastDateAsync(int userid, string password, int stationId, object userState) {
            if ((this.LastDateOperationCompleted == null)) {
                this.LastDateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnLastDateOperationCompleted);
            }
            this.InvokeAsync("LastDate", new object[] {
                        userid,
                        password,
                        stationId}, this.LastDateOperationCompleted, userState);
        }
        
        private void OnLastDateOperationCompleted(object arg) {
            if ((this.LastDateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.LastDateCompleted(this, new LastDateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetCurrentData", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.DateTime GetCurrentData(int stationId, out StationField[] fields) {
            object[] results = this.Invoke("GetCurrentData", new object[] {
                        stationId});
            fields = ((StationField[])(results[1]));
            return ((System.DateTime)(results[0]));
        }
        
        public void GetCurrentDataAsync(int stationId) {
            this.GetCurrentDataAsync(stationId, null);
        }
        
        public void GetCurrentDataAsync(int stationId, object userState) {
            if ((this.GetCurrentDataOperationCompleted == null)) {
                this.GetCurrentDataOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetCurrentDataOperationCompleted);
            }
            this.InvokeAsync("GetCurrentData", new object[] {
                        stationId}, this.GetCurrentDataOperationCompleted, userState);
        }
        
        private void OnGetCurrentDataOperationCompleted(object arg) {
            if ((this.GetCurrentDataCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetCurrentDataCompleted(this, new GetCurrentDataCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }

        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.233")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public class StationField {
        
        private int idField;
        
        private string nameField;
        
        private string descriptionField;
        
        private string unitField;
        
        private StationFieldType typeField;
        
        private double scaleField;
        
        private object tagField;
        
        private string textField;

        public int ID {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }

        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }
        
        public string Unit {
            get {
                return this.unitField;
            }
            set {
                this.unitField = value;
            }
        }
        
        public StationFieldType Type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        public double Scale {
            get {
                return this.scaleField;
            }
            set {
                this.scaleField = value;
            }
        }
        
        public object Tag {
            get {
                return this.tagField;
            }
            set {
                this.tagField = value;
            }
        }
        
        public string Text {
            get {
                return this.textField;
            }
            set {
                this.textField = value;
            }
        }
    }

    /// <summary>
    /// How a station field's value is shown (column WT04_Type): Hodnota as stored, Vitr summed
    /// over today, Srazky with one decimal, Smer as a compass direction.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum StationFieldType {
        
        Hodnota,
        
        Vitr,
        
        Srazky,
        
        Smer,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void AddDataCompletedEventHandler(object sender, AddDataCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class AddDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal AddDataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public int Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((int)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void LastDateCompletedEventHandler(object sender, LastDateCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class LastDateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal LastDateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.DateTime Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((System.DateTime)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void GetCurrentDataCompletedEventHandler(object sender, GetCurrentDataCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetCurrentDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetCurrentDataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.DateTime Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((System.DateTime)(this.results[0]));
            }
        }
        
        public StationField[] fields {
            get {
                this.RaiseExceptionIfNecessary();
                return ((StationField[])(this.results[1]));
            }
        }
    }
}
