namespace VALMEBEX.Player.SCollector.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("VALMEBEX.Player.SCollector.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string ExperimentCaseKeyName
        {
            get
            {
                return ResourceManager.GetString("ExperimentCaseKeyName", resourceCulture);
            }
        }

        public static string ExperimentNameKeyName
        {
            get
            {
                return ResourceManager.GetString("ExperimentNameKeyName", resourceCulture);
            }
        }

        public static string RegistryPathSystemSettings
        {
            get
            {
                return ResourceManager.GetString("RegistryPathSystemSettings", resourceCulture);
            }
        }

        public static string StatisticsHost
        {
            get
            {
                return ResourceManager.GetString("StatisticsHost", resourceCulture);
            }
        }

        public static string UserIdKeyName
        {
            get
            {
                return ResourceManager.GetString("UserIdKeyName", resourceCulture);
            }
        }
    }
}
