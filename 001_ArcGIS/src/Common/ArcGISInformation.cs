/*
 * Holds the GIS state kept for one CAD document: its coordinate system, world map image layers,
 * web and document feature layers keyed by string, a project area, location markers and an extent
 * flag. LocationServiceControl reads and changes one instance per document path through
 * ArcGISCommand.ArcGISInfoDic. Setting CoordinateSystem also keeps HaveGISData in step with it.
 * The constructor starts every collection empty and both flags false, while ProjectArea stays null
 * until it is assigned.
 */
using System.Collections.Generic;
using ArcGIS.CoordinateSystem;
using ArcGIS.DocumentFeature;
using ArcGIS.TransientHelper;
using ArcGIS.WebFeature;
using ArcGIS.WorldMapImage;

namespace ArcGIS.Common
{
    public class ArcGISInformation
    {
        public XmlCoordinateSystem CoordinateSystem
        {
            get => m_CoordinateSystem;
            set
            {
                m_CoordinateSystem = value;
                // This reads the value back through the getter, so null clears HaveGISData and any
                // other value sets it. HaveGISData has a private setter, so this setter and the
                // constructor are its only writers.
                HaveGISData = CoordinateSystem != null;
            }
        }

        XmlCoordinateSystem m_CoordinateSystem;

        // Dwg did not contain image data, but we can add dwg with images, so we start with false
        public bool HaveGISData { get; private set; }


        /// <summary>
        /// These setters are public, so a caller can replace a collection with null; the
        /// marker-clearing handler checks LocationMarkersList for null before using it.
        /// </summary>
        public List<JsonMapImageDetail> WorldMapLayers { get; set; }
        public Dictionary<string, WebFeatureLayerInfo> WebFeatureLayers { get; set; }
        public Dictionary<string, DocumentFeatureInformation> DocumentFeatureLayers { get; set; }
        public TransientProjectArea ProjectArea { get; set; }
        public List<TransientLocationMarker> LocationMarkersList { get; set; }

        public bool ExtentVisible { get; set; }
        
        public ArcGISInformation()
        {
            WorldMapLayers = new List<JsonMapImageDetail>();
            WebFeatureLayers = new Dictionary<string, WebFeatureLayerInfo>();
            DocumentFeatureLayers = new Dictionary<string, DocumentFeatureInformation>();
            LocationMarkersList = new List<TransientLocationMarker>();
            ExtentVisible = false;

            HaveGISData = false;
        }

        /// <summary>
        /// Returns the same list object as WorldMapLayers, not a copy, so changes through either
        /// one are seen by both.
        /// </summary>
        public List<JsonMapImageDetail> GetWorldMapLayers()
        {
            return WorldMapLayers;
        }
    }
}
