namespace Evmeria.Lornelin.IM1.TPP.Control.ConfigServiceReference1 {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ConfigServiceReference1.IConfigurationManager")]
    public interface IConfigurationManager {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IConfigurationManager/IsConfigurationValid", ReplyAction="http://tempuri.org/IConfigurationManager/IsConfigurationValidResponse")]
        string IsConfigurationValid(ConfigurationMetaData localConfig);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IConfigurationManager/IsConfigurationValid", ReplyAction="http://tempuri.org/IConfigurationManager/IsConfigurationValidResponse")]
        System.Threading.Tasks.Task<string> IsConfigurationValidAsync(ConfigurationMetaData localConfig);
    }
}
