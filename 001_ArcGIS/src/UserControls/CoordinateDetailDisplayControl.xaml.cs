/*
 * Shows the details of one coordinate system. The constructor loads the XAML, stores the given
 * XmlCoordinateSystem and sets that object as the DataContext, so the bindings resolve against its
 * members rather than the control's.
 */
using System.Reflection.Metadata;
using Gssoft.Gscad.Windows;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.DatabaseServices;
using CADFramework;
using ArcGIS.CoordinateSystem;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows;

namespace ArcGIS.UserControls
{
  /// <summary>
  /// CoordinateDetailDisplayControl.xaml 的交互逻辑
  /// </summary>
  public partial class CoordinateDetailDisplayControl : UserControl, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler? PropertyChanged;

    private XmlCoordinateSystem m_CoordinateSystem;
    public XmlCoordinateSystem CoordinateSystem
    {
      get
      {
        return this.m_CoordinateSystem;
      }
      private set
      {
        this.m_CoordinateSystem = value;
        this.OnPropertyChanged("CoordinateSystem");
      }
    }

    public CoordinateDetailDisplayControl(XmlCoordinateSystem crdn)
    {
      this.InitializeComponent();
      // The only assignment happens here, before any outside code can subscribe, so the
      // notification it raises reaches no handler.
      this.CoordinateSystem = crdn;
      DataContext = this.CoordinateSystem;
    }


    /// <summary>
    /// The setter passes the name explicitly; with no argument, CallerMemberName would fill in the
    /// calling member.
    /// </summary>
    protected internal virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }



  }
}
