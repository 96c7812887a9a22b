using CADFramework;
using System.Xml.Serialization;
using ExpressTools.Markup.Attendances;
using ExpressTools.Markup.ViewModels;

namespace ExpressTools
{
    /// <summary>
    /// Serialized under a "Config" root element, so renaming the class does not change the stored
    /// XML.
    /// </summary>
    [XmlRoot("Config")]
    public class ExpressToolsLocalSetting : LocalSetting
    {
        [XmlElement("test")]
        public bool test { get; set; }

        /// <summary>
        /// Left empty, so every setting starts from its type default, which for test is false.
        /// </summary>
        public override void SetDefault()
        {
        }
    }

}
