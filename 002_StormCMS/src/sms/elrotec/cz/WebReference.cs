namespace StormCMS.sms.elrotec.cz {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    

	[System.CodeDom.Compiler.GeneratedCodeAttribute("SharpDevelop", "4.1.0.7915-f24ff58a")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SMSServiceSoap", Namespace="Elrotec.SMS")]
    public class SMSService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public SMSService() {
            this.Url = System.Web.Configuration.WebConfigurationManager.AppSettings["SMS.ElrotecUrl"] ?? "https://sms.example:16443/SMSService.asmx";
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("Elrotec.SMS/SedndSMS", RequestNamespace="Elrotec.SMS", ResponseNamespace="Elrotec.SMS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SedndSMS(string ID, string key, string phone, string text, out int messageId, out string error) {
            object[] results = this.Invoke("SedndSMS", new object[] {
                        ID,
                        key,
                        phone,
                        text});
            messageId = ((int)(results[1]));
            error = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult BeginSedndSMS(string ID, string key, string phone, string text, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("SedndSMS", new object[] {
                        ID,
                        key,
                        phone,
                        text}, callback, asyncState);
        }
        
        public bool EndSedndSMS(System.IAsyncResult asyncResult, out int messageId, out string error) {
            object[] results = this.EndInvoke(asyncResult);
            messageId = ((int)(results[1]));
            error = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("Elrotec.SMS/CheckMessageStatus", RequestNamespace="Elrotec.SMS", ResponseNamespace="Elrotec.SMS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckMessageStatus(string ID, string key, int messageId, out MessageStatus status, out string error) {
            object[] results = this.Invoke("CheckMessageStatus", new object[] {
                        ID,
                        key,
                        messageId});
            status = ((MessageStatus)(results[1]));
            error = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult BeginCheckMessageStatus(string ID, string key, int messageId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("CheckMessageStatus", new object[] {
                        ID,
                        key,
                        messageId}, callback, asyncState);
        }
        
        public bool EndCheckMessageStatus(System.IAsyncResult asyncResult, out MessageStatus status, out string error) {
            object[] results = this.EndInvoke(asyncResult);
            status = ((MessageStatus)(results[1]));
            error = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("Elrotec.SMS/SetMessageStatus", RequestNamespace="Elrotec.SMS", ResponseNamespace="Elrotec.SMS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SetMessageStatus(string ID, string key, int messageId, MessageStatus status, out string error) {
            object[] results = this.Invoke("SetMessageStatus", new object[] {
                        ID,
                        key,
                        messageId,
                        status});
            error = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult BeginSetMessageStatus(string ID, string key, int messageId, MessageStatus status, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("SetMessageStatus", new object[] {
                        ID,
                        key,
                        messageId,
                        status}, callback, asyncState);
        }
        
        public bool EndSetMessageStatus(System.IAsyncResult asyncResult, out string error) {
            object[] results = this.EndInvoke(asyncResult);
            error = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("Elrotec.SMS/GetNextMessage", RequestNamespace="Elrotec.SMS", ResponseNamespace="Elrotec.SMS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool GetNextMessage(string ID, string key, int lastMessageId, out Message message, out string error) {
            object[] results = this.Invoke("GetNextMessage", new object[] {
                        ID,
                        key,
                        lastMessageId});
            message = ((Message)(results[1]));
            error = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult BeginGetNextMessage(string ID, string key, int lastMessageId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetNextMessage", new object[] {
                        ID,
                        key,
                        lastMessageId}, callback, asyncState);
        }
        
        public bool EndGetNextMessage(System.IAsyncResult asyncResult, out Message message, out string error) {
            object[] results = this.EndInvoke(asyncResult);
            message = ((Message)(results[1]));
            error = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("Elrotec.SMS/GetStatistics", RequestNamespace="Elrotec.SMS", ResponseNamespace="Elrotec.SMS", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool GetStatistics(string ID, string key, StatisticType type, out double result, out string error) {
            object[] results = this.Invoke("GetStatistics", new object[] {
                        ID,
                        key,
                        type});
            result = ((double)(results[1]));
            error = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult BeginGetStatistics(string ID, string key, StatisticType type, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetStatistics", new object[] {
                        ID,
                        key,
                        type}, callback, asyncState);
        }
        
        public bool EndGetStatistics(System.IAsyncResult asyncResult, out double result, out string error) {
            object[] results = this.EndInvoke(asyncResult);
            result = ((double)(results[1]));
            error = ((string)(results[2]));
            return ((bool)(results[0]));
        }
    }
    
	[System.CodeDom.Compiler.GeneratedCodeAttribute("SharpDevelop", "4.1.0.7915-f24ff58a")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="Elrotec.SMS")]
    public class Message {
        
        public string Text;
        
        public string Phone;
        
        public int Id;
    }

    /// <summary>State of a message at the gateway: a sent one is Waiting, Sent, Delivered or Failed; a received one is marked Read.</summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="Elrotec.SMS")]
    public enum MessageStatus {
        
        Waiting,
        
        Sent,
        
        Delivered,
        
        Failed,
        
        Read,
    }

    /// <summary>Statistic that GetStatistics returns: TotalCount is the number of messages sent this month.</summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="Elrotec.SMS")]
    public enum StatisticType {
        
        TotalCount,
    }
}
