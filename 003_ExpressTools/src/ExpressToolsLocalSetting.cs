/*
 * Holds the plug-in's settings, which serialize as XML under a Config root with one boolean test
 * element, and passes text lookups on to the entry point's language table.
 */
using CADFramework;
using System.Xml.Serialization;

namespace ExpressTools
{
    [XmlRoot("Config")]
    public class ExpressToolsLocalSetting : LocalSetting
    {
        [XmlElement("test")]
        public bool test { get; set; }

        public override void SetDefault()
        {
        }

        /// <summary>
        /// The language-table lookup of this plug-in (RxEntryPoint&lt;ExpressToolsLocalSetting&gt;.L).
        /// </summary>
        public static string L(string szSrc) => RxEntryPoint<ExpressToolsLocalSetting>.L(szSrc);
    }

}
