/*
 * Loads settings in three ways: AppSetting from an XML file beside the assembly, LocalSetting
 * subclasses from a per-user AppData folder, and LanguageSetting from a XAML resource dictionary.
 * The AppSetting comes first, since its Company and Product build the LocalSetting path and its
 * Language names the XAML file. AppSetting and LocalSetting both go through
 * BaseSetting.CreateInstance, which reads XML through SettingHelper and records the file in
 * SettingFile. LocalSetting.SaveToXml later writes back to that same file. The three public
 * factories catch every exception and return null on any failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Serialization;

namespace CADFramework
{
    /// <summary>
    /// SettingFile records the file an instance was loaded from, so it can be written back later.
    /// </summary>
    public abstract class BaseSetting
    {
        /// <summary>
        /// XmlIgnore keeps the path out of the serialised XML, so it is assigned after loading and
        /// is never read from the file.
        /// </summary>
        [XmlIgnore]
        public string SettingFile { get; set; }

        protected BaseSetting()
        {
            // Stays empty until one of the factories assigns the file path.
            SettingFile = string.Empty;
        }

        /// <summary>
        /// A missing or unreadable file gives null, except for LocalSetting types, which get a
        /// default instance.
        /// </summary>
        protected static BaseSetting CreateInstance(string szFileFullName, Type type) 
        {
            // The direct cast throws if the file deserialises to an object that is not a
            // BaseSetting. The public factories' catch blocks turn that into null.
            BaseSetting setting = (BaseSetting)SettingHelper.GetConfigInformation(szFileFullName, type);

            if (setting == null)
            {
                // IsAssignableFrom accepts any subclass of LocalSetting, and those are the only
                // types given defaults.
                if (typeof(LocalSetting).IsAssignableFrom(type))
                {
                    // The type needs a public parameterless constructor for Activator.
                    setting = Activator.CreateInstance(type) as BaseSetting;
                    ((LocalSetting)setting).SetDefault();
                }
                else 
                {
                    // A type that is not a LocalSetting has no defaults, so a missing file means
                    // there are no settings at all.
                    return null;
                }
            }

            // Set even for defaulted instances so that SaveToXml writes to the expected path.
            setting.SettingFile = szFileFullName;
            return setting;
        }

        /// <summary>
        /// Protected and nested, so only the setting classes can use these readers.
        /// </summary>
        protected static class SettingHelper
        {
            public static System.Windows.ResourceDictionary GetLanguageResource(string resourcePath)
            {
                if (!File.Exists(resourcePath))
                {
                    return null;
                }
                // Malformed XAML or an I/O error is caught below and gives null, the same as a
                // missing file.
                try
                {
                    using XmlTextReader xtr = new XmlTextReader(resourcePath);
                    XmlReaderSettings xrs = new XmlReaderSettings();
                    System.Windows.ResourceDictionary dic = XamlReader.Load(XmlReader.Create(xtr, xrs)) as System.Windows.ResourceDictionary;
                    if (dic is null)
                    {
                        return null;
                    }
                    // An empty dictionary is treated as a load failure, the same as a missing
                    // file.
                    if (dic.Count <= 0)
                    {
                        return null;
                    }
                    return dic;
                }
                catch (Exception)
                {
                    return null;
                }
            }


            /// <summary>
            /// A missing file returns null before Xml2Object is called, which lets CreateInstance
            /// choose defaults instead.
            /// </summary>
            public static object GetConfigInformation(string szFileFullName, Type type)
            {
                if (!File.Exists(szFileFullName))
                {
                    return null;
                }
                return XmlHelper.Xml2Object(szFileFullName, type);
            }
        }
    }

    /// <summary>
    /// The root element of the file must be Config, with Language, Company and Product child
    /// elements.
    /// </summary>
    [XmlRoot("Config")]
    public sealed class AppSetting : BaseSetting
    {
        [XmlElement("Language")]
        public string Language
        {
            get;
            set;
        }

        [XmlElement("Company")]
        public string Company
        {
            get;
            set;
        }

        [XmlElement("Product")]
        public string Product
        {
            get;
            set;
        }

        /// <summary>
        /// Reads "&lt;szFileName&gt;.xml" from the folder that holds the assembly.
        /// </summary>
        public static AppSetting CreateInstance(Assembly assembly, string szFileName, Type type)
        {
            // Any exception, including one from deserialisation or a path helper, ends in null.
            try
            {
                string assemblyLocation = assembly.LocationWithoutName();
                if (assemblyLocation.IsEmpty())
                {
                    return null;
                }
                // The result is null when the file deserialises to a type other than AppSetting.
                return CreateInstance(assemblyLocation.ConnectPath(szFileName + ".xml"), type) as AppSetting;
            }
            catch 
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Subclasses supply SetDefault, which fills an instance when no per-user file exists yet.
    /// </summary>
    public abstract class LocalSetting : BaseSetting
    {
        public abstract void SetDefault();

        /// <summary>
        /// Holds the folder returned by EnsurePathExist, not the full file path in SettingFile.
        /// </summary>
        [XmlIgnore]
        public string SettingPath { get; set; }

        /// <summary>
        /// Company and Product form the folder path, so they must be set in the app settings.
        /// </summary>
        public static LocalSetting CreateInstance(Assembly assembly, string szFileName, AppSetting appSetting, Type type)
        {
            try
            {
                // Without an AppSetting there is no Company or Product to build the folder path
                // from.
                if (appSetting == null)
                {
                    return null;
                }

                // %AppData%\\Company\\Product\\AssemblyName\\Setting.xml
                string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ConnectPath(appSetting.Company).ConnectPath(appSetting.Product).ConnectPath(assembly.GetName().Name).ConnectPath(szFileName + ".xml");
                // Creates the per-user folder so a later SaveToXml can write there even when the
                // defaults were used.
                string settingDir = path.EnsurePathExist(true);
                // The type must derive from LocalSetting. Otherwise the as-cast yields null and
                // the caller gets null.
                LocalSetting setting = (CreateInstance(path, type) as LocalSetting);
                if (setting == null)
                {
                    return null;
                }

                setting.SettingPath = settingDir;
                return setting;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes to SettingFile and passes on the success flag from Object2Xml.
        /// </summary>
        public bool SaveToXml()
        {
            return XmlHelper.Object2Xml(SettingFile, this);
        }
    }

    /// <summary>
    /// Loads no XML object; the XAML dictionary is read directly into TransTable.
    /// </summary>
    public class LanguageSetting : BaseSetting
    {
        [XmlIgnore]
        public string ResourcePath { get; set; }

        [XmlIgnore]
        public System.Windows.ResourceDictionary TransTable { get; set; }

        public static LanguageSetting CreateInstance(Assembly assembly, string szResourceDict, AppSetting appSetting)
        {
            try
            {
                if (appSetting == null)
                {
                    return null;
                }
                string language = appSetting.Language;
                // With no language there is no file name to form, so no translation table is
                // loaded.
                if (language.IsEmpty())
                {
                    return null;
                }

                string szSrc = assembly.LocationWithoutName();
                if (szSrc.IsEmpty())
                {
                    return null;
                }

                // szResourceDict is taken relative to the assembly's folder.
                szSrc = szSrc.ConnectPath(szResourceDict);
                // The file is named after the Language value, for example "en.xaml" inside
                // Resources\<AssemblyName>.
                string xamlFile = szSrc.ConnectPath(language + ".xaml");

                LanguageSetting setting = new LanguageSetting();
                setting.TransTable = SettingHelper.GetLanguageResource(xamlFile);
                // SettingFile is set before the null check, but the instance is discarded if the
                // dictionary failed to load.
                setting.SettingFile = xamlFile;
                if (setting.TransTable == null)
                {
                    return null;
                }
                // ResourcePath is the dictionary folder without the language file, so other
                // resources beside it can be located.
                setting.ResourcePath = szSrc;
                return setting;
            }
            catch
            {
                return null;
            }
        }
    }
}
