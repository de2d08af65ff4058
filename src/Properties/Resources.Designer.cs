namespace MegaServ.Properties
{
    /// <summary>
    ///   Класс ресурса со строгим типом для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс был автоматически создан средством "StronglyTypedResourceBuilder"
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MegaServ.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгим типом.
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
        
        internal static string Acquisition {
            get {
                return ResourceManager.GetString("Acquisition", resourceCulture);
            }
        }
        
        internal static string AlterTable {
            get {
                return ResourceManager.GetString("AlterTable", resourceCulture);
            }
        }
        
        internal static string code_country {
            get {
                return ResourceManager.GetString("code_country", resourceCulture);
            }
        }
        
        internal static string code_language {
            get {
                return ResourceManager.GetString("code_language", resourceCulture);
            }
        }
        
        internal static string ed_relcodes {
            get {
                return ResourceManager.GetString("ed_relcodes", resourceCulture);
            }
        }
        
        internal static string FixTag {
            get {
                return ResourceManager.GetString("FixTag", resourceCulture);
            }
        }
        
        internal static string MegaCreate {
            get {
                return ResourceManager.GetString("MegaCreate", resourceCulture);
            }
        }
        
        internal static string MegaServ {
            get {
                return ResourceManager.GetString("MegaServ", resourceCulture);
            }
        }
        
        internal static string PropDefaults {
            get {
                return ResourceManager.GetString("PropDefaults", resourceCulture);
            }
        }
        
        internal static string prov_discipline {
            get {
                return ResourceManager.GetString("prov_discipline", resourceCulture);
            }
        }
        
        internal static string ProvData {
            get {
                return ResourceManager.GetString("ProvData", resourceCulture);
            }
        }
        
        internal static string ProvFgos {
            get {
                return ResourceManager.GetString("ProvFgos", resourceCulture);
            }
        }
        
        internal static string Provision {
            get {
                return ResourceManager.GetString("Provision", resourceCulture);
            }
        }
        
        internal static string SSTag {
            get {
                return ResourceManager.GetString("SSTag", resourceCulture);
            }
        }
        
        internal static string StudWorks {
            get {
                return ResourceManager.GetString("StudWorks", resourceCulture);
            }
        }
        
        internal static string T008 {
            get {
                return ResourceManager.GetString("T008", resourceCulture);
            }
        }
    }
}
