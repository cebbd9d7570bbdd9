namespace Melnorel.RenlaZa.Business.Properties
{
    using System.CodeDom.Compiler;
    using System.Configuration;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;

    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default => defaultInstance;

        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("http://wwws.brinks.com.br/LatamWsCompusafeReceive/Service.asmx")]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        public string Melnorel_RenlaZa_Business_WebServiceCofresBrinks_Service => ((string)(this["Melnorel_RenlaZa_Business_WebServiceCofresBrinks_Service"]));
        
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("http://homolog.invoicy.com.br/arecepcao.aspx")]
        [SpecialSetting(SpecialSetting.WebServiceUrl)]
        public string Melnorel_RenlaZa_Business_WSInvoicyRecepcao_recepcao => ((string)(this["Melnorel_RenlaZa_Business_WSInvoicyRecepcao_recepcao"]));
        
        private static Settings defaultInstance = ((Settings)(Synchronized(new Settings())));
    }
}
