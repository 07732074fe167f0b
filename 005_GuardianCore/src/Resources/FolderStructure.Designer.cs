namespace Guardian.Core.Resources
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class FolderStructure
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal FolderStructure()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    var temp = new global::System.Resources.ResourceManager("Guardian.Core.Resources.FolderStructure", typeof(FolderStructure).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        public static string ClientInfoJsonPath => ResourceManager.GetString("ClientInfoJsonPath", resourceCulture);

        public static string DailyRepoFolder => ResourceManager.GetString("DailyRepoFolder", resourceCulture);

        public static string DailySyncFolder => ResourceManager.GetString("DailySyncFolder", resourceCulture);

        public static string DatabasesFolder => ResourceManager.GetString("DatabasesFolder", resourceCulture);

        public static string DataFolder => ResourceManager.GetString("DataFolder", resourceCulture);

        public static string EsetLevelFolder => ResourceManager.GetString("EsetLevelFolder", resourceCulture);

        public static string EsetLicenseFolder => ResourceManager.GetString("EsetLicenseFolder", resourceCulture);

        public static string EsetMirrorFolder => ResourceManager.GetString("EsetMirrorFolder", resourceCulture);

        public static string EsetProtectFolder => ResourceManager.GetString("EsetProtectFolder", resourceCulture);

        public static string EsetUpdatesFolder => ResourceManager.GetString("EsetUpdatesFolder", resourceCulture);

        public static string DeviceControlXmlFolder => ResourceManager.GetString("DeviceControlXmlFolder", resourceCulture);

        public static string EsetXmlFolder => ResourceManager.GetString("EsetXmlFolder", resourceCulture);

        public static string InstallersFolder => ResourceManager.GetString("InstallersFolder", resourceCulture);

        public static string LogcollectorJsonFolder => ResourceManager.GetString("LogcollectorJsonFolder", resourceCulture);

        public static string LogDataJsonPath => ResourceManager.GetString("LogDataJsonPath", resourceCulture);

        public static string LogsFolder => ResourceManager.GetString("LogsFolder", resourceCulture);

        public static string TempFolder => ResourceManager.GetString("TempFolder", resourceCulture);

        public static string WebrootFolder => ResourceManager.GetString("WebrootFolder", resourceCulture);
    }
}
