namespace ExportPlcOpen.Properties {
    /// <summary>
    ///   Une classe de ressource fortement typée pour la recherche des chaînes localisées, etc.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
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
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ExportPlcOpen.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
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
        ///   Recherche une chaîne localisée semblable à <?xml version="1.0" encoding="iso-8859-1"?>
        ///<project xmlns="http://www.plcopen.org/xml/tc6_0200" xmlns:xhtml="http://www.w3.org/1999/xhtml" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xsi:schemaLocation="http://www.plcopen.org/xml/tc6_0200">
        ///  <fileHeader companyName="" productName="MicroFlex_3000" productVersion="1.0.0.1" creationDateTime="2024-07-12T14:31:37" ></fileHeader>
        ///  <contentHeader name="" modificationDateTime="2024-07-12T14:31:37">
        ///    <coordinateInfo>
        ///      <pageSize x="0" y="0"></pageSize>
        ///      <fbd>
        ///        <scaling x="0" y="0"></scaling>
        ///      </fbd>
        ///      <ld>
        ///        <scaling x="0" y="0"></scaling>
        ///      </ld>
        ///      <sfc>
        ///        <scaling x="0" y="0"></scaling>
        ///      </sfc>
        ///    </coordinateInfo>
        ///  </contentHeader>
        ///  <types>
        ///    <dataTypes>
        ///      <dataType name="PLC_Config">
        ///        <baseType><struct><variable name="EthernetT [le résultat de la chaîne est tronqué]&quot;; à.
        /// </summary>
        internal static string modele_plcopen {
            get {
                return ResourceManager.GetString("modele_plcopen", resourceCulture);
            }
        }
    }
}
