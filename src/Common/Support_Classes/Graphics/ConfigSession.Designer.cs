namespace Obrotro.Portica
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ConfigSession {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ConfigSession() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Obrotro.Portica.ConfigSession", typeof(ConfigSession).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AutoClientDrives {
            get {
                return ResourceManager.GetString("AutoClientDrives", resourceCulture);
            }
        }
        
        internal static string ConnectionTimerInterval {
            get {
                return ResourceManager.GetString("ConnectionTimerInterval", resourceCulture);
            }
        }
        
        internal static string DisconnectTimerEnable {
            get {
                return ResourceManager.GetString("DisconnectTimerEnable", resourceCulture);
            }
        }
        
        internal static string DisconnectTimerPeriod {
            get {
                return ResourceManager.GetString("DisconnectTimerPeriod", resourceCulture);
            }
        }
        
        internal static string Domain {
            get {
                return ResourceManager.GetString("Domain", resourceCulture);
            }
        }
        
        internal static string DynamicTimeSinceLastUserInputMsec {
            get {
                return ResourceManager.GetString("DynamicTimeSinceLastUserInputMsec", resourceCulture);
            }
        }
        
        internal static string EnableConnectionTimer {
            get {
                return ResourceManager.GetString("EnableConnectionTimer", resourceCulture);
            }
        }
        
        internal static string EnableIdleTimer {
            get {
                return ResourceManager.GetString("EnableIdleTimer", resourceCulture);
            }
        }
        
        internal static string HideTitleBar {
            get {
                return ResourceManager.GetString("HideTitleBar", resourceCulture);
            }
        }
        
        internal static string IdleTimerInterval {
            get {
                return ResourceManager.GetString("IdleTimerInterval", resourceCulture);
            }
        }
        
        internal static string InheritAutoLogon {
            get {
                return ResourceManager.GetString("InheritAutoLogon", resourceCulture);
            }
        }
        
        internal static string InitialProgram {
            get {
                return ResourceManager.GetString("InitialProgram", resourceCulture);
            }
        }
        
        internal static string Maximize {
            get {
                return ResourceManager.GetString("Maximize", resourceCulture);
            }
        }
        
        internal static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        internal static string PromptForPassword {
            get {
                return ResourceManager.GetString("PromptForPassword", resourceCulture);
            }
        }
        
        internal static string Protocol {
            get {
                return ResourceManager.GetString("Protocol", resourceCulture);
            }
        }
        
        internal static string PublishedName {
            get {
                return ResourceManager.GetString("PublishedName", resourceCulture);
            }
        }
        
        internal static string SessionTimezoneHookSettings {
            get {
                return ResourceManager.GetString("SessionTimezoneHookSettings", resourceCulture);
            }
        }
        
        internal static string ShadowClass {
            get {
                return ResourceManager.GetString("ShadowClass", resourceCulture);
            }
        }
        
        internal static string UseDefaultGina {
            get {
                return ResourceManager.GetString("UseDefaultGina", resourceCulture);
            }
        }
        
        internal static string Username {
            get {
                return ResourceManager.GetString("Username", resourceCulture);
            }
        }
        
        internal static string WanScalerClientWsFlags {
            get {
                return ResourceManager.GetString("WanScalerClientWsFlags", resourceCulture);
            }
        }
        
        internal static string WanScalerClientWsProtocolVersion {
            get {
                return ResourceManager.GetString("WanScalerClientWsProtocolVersion", resourceCulture);
            }
        }
        
        internal static string WanScalerCompressionDisabled {
            get {
                return ResourceManager.GetString("WanScalerCompressionDisabled", resourceCulture);
            }
        }
        
        internal static string WanScalerCpsServerFlags {
            get {
                return ResourceManager.GetString("WanScalerCpsServerFlags", resourceCulture);
            }
        }
        
        internal static string WanScalerCpsServerProtocolVersion {
            get {
                return ResourceManager.GetString("WanScalerCpsServerProtocolVersion", resourceCulture);
            }
        }
        
        internal static string WanScalerSessionReliabilityDisabled {
            get {
                return ResourceManager.GetString("WanScalerSessionReliabilityDisabled", resourceCulture);
            }
        }
        
        internal static string WanScalerIcaClientFlags {
            get {
                return ResourceManager.GetString("WanScalerIcaClientFlags", resourceCulture);
            }
        }
        
        internal static string WanScalerIcaClientProtocolVersion {
            get {
                return ResourceManager.GetString("WanScalerIcaClientProtocolVersion", resourceCulture);
            }
        }
        
        internal static string WanScalerPrinterCompressionDisabled {
            get {
                return ResourceManager.GetString("WanScalerPrinterCompressionDisabled", resourceCulture);
            }
        }
        
        internal static string WanScalerServerWsFlags {
            get {
                return ResourceManager.GetString("WanScalerServerWsFlags", resourceCulture);
            }
        }
        
        internal static string WanScalerServerWsProtocolVersion {
            get {
                return ResourceManager.GetString("WanScalerServerWsProtocolVersion", resourceCulture);
            }
        }
        
        internal static string WanScalerSessionFlags {
            get {
                return ResourceManager.GetString("WanScalerSessionFlags", resourceCulture);
            }
        }
        
        internal static string WanScalerSessionProtocolVersion {
            get {
                return ResourceManager.GetString("WanScalerSessionProtocolVersion", resourceCulture);
            }
        }
        
        internal static string WorkDirectory {
            get {
                return ResourceManager.GetString("WorkDirectory", resourceCulture);
            }
        }
    }
}
