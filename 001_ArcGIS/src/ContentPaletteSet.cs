/*
 * A dockable palette set that shows a Content tab from construction and adds a Locate tab when
 * asked. The update and clear methods hand layer lists straight to Node, unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ArcGIS.DocumentFeature;
using ArcGIS.UserControls;
using ArcGIS.WebFeature;
using ArcGIS.WorldMapImage;
using Gssoft.Gscad.Windows;

namespace ArcGIS
{
    public class ContentPaletteSet : PaletteSet
    {
        public FormContainer control = new FormContainer();
        public LocationFormContainer locationCtrl = new LocationFormContainer();

        /// <summary>
        /// szGuid must be a valid GUID string, because new Guid throws FormatException otherwise.
        /// </summary>
        public ContentPaletteSet(string name, string szGuid) : base(name, new Guid(szGuid))
        {
            Name = name;
            Style = PaletteSetStyles.ShowCloseButton;
            MinimumSize = new Size(320, 400);
            Add("Content", control);
        }

        /// <summary>
        /// Activate(1) selects the tab added after Content, which is the Locate tab added on the
        /// line before.
        /// </summary>
        public void ShowLocationControl()
        {
            Add("Locate", locationCtrl);
            Activate(1);
        }


        public void UpdateWorldImageLayer(List<JsonMapImageDetail> mapDetailList)
        {
            Node.AddMapToList(mapDetailList);
        }

        public void UpdateWebFeatureLayers(List<WebFeatureLayerInfo> webInfoList)
        {
            Node.AddWebFeatureToList(webInfoList);
        }

        public void UpdateDocumentFeatureLayers(List<DocumentFeatureInformation> documentFeatureList)
        {
            Node.AddDocumentFeatureToList(documentFeatureList);
        }

        public void ClearContentPalette()
        {
            Node.ClearContentPalette();
        }

    }
    
}
