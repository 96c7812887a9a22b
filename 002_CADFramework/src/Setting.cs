/*
 * Keeps process-wide caches of settings: one shared AppSetting, plus a LocalSetting and a
 * LanguageSetting for each assembly's simple name. InitEnvironment loads any missing entries on
 * first use. It reports success when the app settings and this assembly's local settings are both
 * present.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

namespace CADFramework
{
    public static class Setting
    {
        private static readonly string szAppSetting = "Config";
        private static readonly string szLocalSetting = "Setting";
        public static AppSetting appSetting = null;
        public static Dictionary<string, LocalSetting> dictLocalSetting = new Dictionary<string, LocalSetting>();
        public static Dictionary<string, LanguageSetting> dictLanSetting = new Dictionary<string, LanguageSetting>();

        public static bool InitEnvironment<TLocalSetting>(Assembly assembly) where TLocalSetting : LocalSetting
        {
            var assemblyName = assembly.GetName().Name;
            // For an assembly named MyTool on Windows this gives "Resources\MyTool".
            string szPathResources = "Resources" + System.IO.Path.DirectorySeparatorChar + assemblyName;

            if (appSetting == null)
            {
                appSetting = AppSetting.CreateInstance(assembly, szAppSetting, typeof(AppSetting));
            }

            // An entry is created once per name and reused after that, even when the stored value
            // is null, so a failed load is not tried again.
            if (!dictLocalSetting.ContainsKey(assemblyName))
            {
                dictLocalSetting[assemblyName] = LocalSetting.CreateInstance(assembly, szLocalSetting, appSetting, typeof(TLocalSetting)) as TLocalSetting;
            }

            if (!dictLanSetting.ContainsKey(assemblyName))
            {
                dictLanSetting[assemblyName] = LanguageSetting.CreateInstance(assembly, szPathResources, appSetting);
            }

            // The language setting is not checked; a null one only leaves L returning its input.
            if (appSetting == null || dictLocalSetting[assemblyName] == null)
            {
                return false;
            }
            return true;
        }
    }
}
