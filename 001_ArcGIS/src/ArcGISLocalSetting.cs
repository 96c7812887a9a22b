/*
 * Holds the settings that XmlSerializer writes under a Config root. These are the saved position
 * and size of four windows, the stored authorization result and an alternate online server
 * address. It extends LocalSetting and overrides SetDefault with an empty body, so no property
 * gets a default there. The window entries therefore stay null until they are assigned.
 */
using System.Xml.Serialization;
using System.Xml;
using ArcGIS.Common;
using static ArcGIS.Common.NetHelper;
using CADFramework;

namespace ArcGIS
{
    [XmlRoot("Config")]
    public class ArcGISLocalSetting : LocalSetting
    {
        /// <summary>
        /// Position and size of one window, stored as four child elements named Left, Top, Width
        /// and Height.
        /// </summary>
        public class WindowInformation
        {
            [XmlElement("Left")]
            public double Left { get; set; }

            [XmlElement("Top")]
            public double Top { get; set; }

            [XmlElement("Width")]
            public double Width { get; set; }

            [XmlElement("Height")]
            public double Height { get; set; }
        }

        [XmlElement("WinInfo_AttributesTable")]
        public WindowInformation WinInfo_AttributesTable { get; set; }

        [XmlElement("WinInfo_AttributesEditor")]
        public WindowInformation WinInfo_AttributesEditor { get; set; }

        [XmlElement("WinInfo_IdentifyMapLayer")]
        public WindowInformation WinInfo_IdentifyMapLayer { get; set; }

        [XmlElement("WinInfo_WebFeatureSelector")]
        public WindowInformation WinInfo_WebFeatureSelector { get; set; }

        [XmlElement("AuthorizeInfo")]
        public AuthorizeSuccessed AuthorizeInfo { get; set; }

        /// <summary>
        /// The server that answers in place of the ArcGIS Online addresses (sign-in, token,
        /// geocoder, world maps), as scheme and host; empty keeps the ArcGIS Online addresses.
        /// </summary>
        [XmlElement("OnlineServer")]
        public string OnlineServer { get; set; }

        /// <summary>
        /// Empty on purpose, so a reset leaves every property as it is.
        /// </summary>
        public override void SetDefault()
        {

        }
    }
}
