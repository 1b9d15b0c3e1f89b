namespace ExportCodesys17.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ExportCodesys17.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot; standalone=&quot;yes&quot; ?&gt;
        ///&lt;project xmlns:ns1=&quot;http://www.3s-software.com/plcopenxml/application&quot; xmlns:ns2=&quot;http://www.3s-software.com/plcopenxml/ethernetdeviceportproperties&quot; xmlns:ns3=&quot;http://www.3s-software.com/plcopenxml/fieldbusplug&quot; xmlns:ns4=&quot;http://www.3s-software.com/plcopenxml/generaldeviceproperties&quot; xmlns:ns5=&quot;http://www.3s-software.com/plcopenxml/modbustcpclient&quot; xmlns:ns6=&quot;http://www.3s-software.com/plcopenxml/modbustcpclient.plugin&quot; xmlns:ns7=&quot;http://www.3s-software.com/plcopenxml/modbustcpclient.plugin.addoninfo&quot; xmlns=&quot;http://www.plcopen.org/xml/tc6_0200&quot;&gt;
        ///    &lt;fileHeader companyName=&quot;&quot; productName=&quot;e!Cockpit&quot; productVe [rest of string was truncated]&quot;;.
        /// </summary>
        internal static string Codesys_3_5_17 {
            get {
                return ResourceManager.GetString("Codesys_3_5_17", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (*			 Input	  *)
        ///IN_1           BOOL;
        ///IN_2           BOOL;
        ///IN_3           BOOL;
        ///IN_Sensor             INT;
        ///
        ///(* 			Output   *)
        ///OUT_1             USINT;
        ///OUT_2         BOOL;
        ///
        ///(* 			Internal *)
        ///BEGIN_CLAV              BOOL;
        ///BEGIN_CLAV_trigger      BOOL;
        ///INSERT_CURE             BOOL;
        ///Alerte_nom_outil        BOOL;
        ///Alerte_mauvaise_porte         BOOL;
        ///Alerte_refus_12V        BOOL;
        ///Alerte_refus_12V_trigger        BOOL;
        ///Alerte_refus_12V_reset  BOOL;
        ///BADGE           BOOL;
        ///BADGE_trigger           BOOL;
        ///BADGE_reset     BOOL;
        ///ferme   [rest of string was truncated]&quot;;.
        /// </summary>
        internal static string Factory_Variables {
            get {
                return ResourceManager.GetString("Factory_Variables", resourceCulture);
            }
        }
    }
}
