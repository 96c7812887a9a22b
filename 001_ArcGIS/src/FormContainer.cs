using System.Windows.Forms;
using System.Windows.Forms.Integration;
using ArcGIS.UserControls;

namespace ArcGIS
{
    /// <summary>
    /// The palette's content page: a WinForms control hosting the WPF layer tree.
    /// </summary>
    public class FormContainer : UserControl
    {
        /// <summary>
        /// The hosted ContentDisplayControl. Typed dynamic, so that code reading its resources and
        /// view model compiles without loading the WPF presentation types before they are needed.
        /// </summary>
        public dynamic Ctrl { get; } = new ContentDisplayControl();

        public FormContainer()
        {
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = Ctrl });
        }
    }

    /// <summary>
    /// The palette's locate page: a WinForms control hosting the WPF location search.
    /// </summary>
    public class LocationFormContainer : UserControl
    {
        public LocationFormContainer()
        {
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = new LocationServiceControl() });
        }
    }
}
