using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ArcGIS.DocumentFeature;
using ArcGIS.WebFeature;
using ArcGIS.WorldMapImage;

namespace ArcGIS.UserControls
{
    /// <summary>
    /// One entry of the content palette's trees. A map root wraps a JsonMapImageDetail, a web
    /// feature root a WebFeatureLayerInfo with one leaf per subtype, a document feature root a
    /// DocumentFeatureInformation. The static methods fill the lists of the palette's live view
    /// model.
    /// </summary>
    public class Node : INotifyPropertyChanged
    {
        private bool m_bIsLocked;
        private bool m_bIsDynamic;
        private bool? m_bIsSelected;

        public object WrappedContent { get; set; }

        public string NodeName { get; set; }

        /// <summary>
        /// Empty for a root; a leaf holds its root's NodeName.
        /// </summary>
        public string FatherNodeName { get; set; }

        public List<Node> Nodes { get; set; } = new List<Node>();

        public bool IsLocked
        {
            get { return m_bIsLocked; }
            set { SetField(ref m_bIsLocked, value); }
        }

        public bool IsDynamic
        {
            get { return m_bIsDynamic; }
            set { SetField(ref m_bIsDynamic, value); }
        }

        /// <summary>
        /// The visibility check box of a map node.
        /// </summary>
        public bool? IsSelected
        {
            get { return m_bIsSelected; }
            set { SetField(ref m_bIsSelected, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void SetField<T>(ref T field, T value, [CallerMemberName] string szPropertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(szPropertyName));
        }

        /// <summary>
        /// Null while no palette exists; the control is only reached once there is one.
        /// </summary>
        private static ContentDisplayControlViewModel ViewModel
        {
            get { return ArcGISCommand.ContentPalette == null ? null : GetViewModel(ArcGISCommand.ContentPalette); }
        }

        private static ContentDisplayControlViewModel GetViewModel(ContentPaletteSet palette)
        {
            return palette.control.Ctrl.DataContext as ContentDisplayControlViewModel;
        }

        public static void AddMapToList(List<JsonMapImageDetail> mapDetailList)
        {
            mapDetailList.ForEach(mapDetail => ViewModel.MapNodeList.Add(new Node
            {
                WrappedContent = mapDetail,
                NodeName = mapDetail.Name,
                IsDynamic = mapDetail.Dynamic,
                IsSelected = mapDetail.Visible
            }));
        }

        /// <summary>
        /// Lock states are read from the CAD layers, "ESRI_&lt;service&gt;" for the root and the
        /// subtype layer for each leaf.
        /// </summary>
        public static void AddWebFeatureToList(List<WebFeatureLayerInfo> webInfoList)
        {
            webInfoList.ForEach(webInfo => ViewModel.WebFeatureNodeList.Add(new Node
            {
                WrappedContent = webInfo,
                NodeName = webInfo.ServiceFullName,
                IsLocked = ArcGISCommand.GetLayerLockStatus(string.Format("ESRI_{0}", webInfo.ServiceFullName)),
                Nodes = webInfo.ESRI_Subtypes.Keys.Select(subType => new Node
                {
                    NodeName = subType,
                    FatherNodeName = webInfo.ServiceFullName,
                    IsLocked = ArcGISCommand.GetLayerLockStatus(webInfo.ESRI_Subtypes[subType].SubtypeLayer)
                }).ToList()
            }));
        }

        public static void AddDocumentFeatureToList(List<DocumentFeatureInformation> documentFeatureList)
        {
            documentFeatureList.ForEach(docFeature => ViewModel.DocFeatureNodeList.Add(new Node
            {
                WrappedContent = docFeature,
                NodeName = docFeature.DocFeatureName
            }));
        }

        public static void ClearContentPalette()
        {
            ViewModel.MapNodeList.Clear();
            ViewModel.WebFeatureNodeList.Clear();
            ViewModel.DocFeatureNodeList.Clear();
        }

        /// <summary>
        /// Empty while no palette exists.
        /// </summary>
        public static IEnumerable<Node> GetPaletteWebFeatureNodes()
        {
            return ViewModel?.WebFeatureNodeList ?? Enumerable.Empty<Node>();
        }
    }
}
