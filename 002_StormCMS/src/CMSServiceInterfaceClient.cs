using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;

/// <summary>Contract of the CMS Windows service (scheduler) that CMSServiceProxy reaches over basicHttp.</summary>
[System.ServiceModel.ServiceContractAttribute(ConfigurationName="ICMSServiceInterface")]
public interface ICMSServiceInterface {
    [System.ServiceModel.OperationContractAttribute()]
    int GetScheduleCount();

    [System.ServiceModel.OperationContractAttribute()]
    void Restart();

    [System.ServiceModel.OperationContractAttribute()]
    void RunHttpRequest(string url, bool logInfo);
}

[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
public class CMSServiceInterfaceClient : System.ServiceModel.ClientBase<ICMSServiceInterface>, ICMSServiceInterface {
    public CMSServiceInterfaceClient() {
    }

    public CMSServiceInterfaceClient(string endpointConfigurationName) :
            base(endpointConfigurationName) {
    }

    public CMSServiceInterfaceClient(string endpointConfigurationName, string remoteAddress) :
            base(endpointConfigurationName, remoteAddress) {
    }

    public CMSServiceInterfaceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
            base(endpointConfigurationName, remoteAddress) {
    }

    public CMSServiceInterfaceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
            base(binding, remoteAddress) {
    }

    public int GetScheduleCount() {
        return base.Channel.GetScheduleCount();
    }

    public void Restart() {
        base.Channel.Restart();
    }

    public void RunHttpRequest(string url, bool logInfo) {
        base.Channel.RunHttpRequest(url, logInfo);
    }
}
