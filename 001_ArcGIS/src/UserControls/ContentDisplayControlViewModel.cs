/*
 * Backs a WPF panel that shows raster map layers and web feature layers as Node trees, and turns
 * the panel's routed commands into calls on ArcGISCommand, CadHelper and each layer's tile maps.
 * Each handler reads its target from ExecutedRoutedEventArgs.Parameter, either a Node or an
 * object[] pair. It unwraps Node.WrappedContent into a JsonMapImageDetail or a WebFeatureLayerInfo
 * and does nothing for content of the other kind. Map layer order is kept in two places,
 * MapNodeList here and the current document's WorldMapLayers in ArcGISCommand.ArcGISInfoDic, and
 * reordering updates both. Drawing goes per viewport through TileMapDic, which is keyed by
 * viewport number.
 */
using ArcGIS.CoordinateSystem;
using ArcGIS.Forms;
using ArcGIS.Common;
using ArcGIS.WorldMapImage;
using ArcGIS.WebFeature;
using CADFramework;
using CADFramework.Common;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xaml;

namespace ArcGIS.UserControls
{
  internal class ContentDisplayControlViewModel : System.ComponentModel.INotifyPropertyChanged
  {
    /// <summary>
    /// Nodes of the raster map layers. Visibility_Executed and TopLayerCb_Executed treat index 0 as
    /// the top layer.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<Node> mapNodeList;

    /// <summary>
    /// Nodes of the web feature service layers. Top-level nodes wrap a WebFeatureLayerInfo and hold
    /// their field leaves in Nodes; a leaf finds its parent in this list by FatherNodeName.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<Node> webFeatureNodeList;

    private System.Collections.ObjectModel.ObservableCollection<Node> docFeatureNodeList;

    /// <summary>
    /// Assigning a new collection raises PropertyChanged. Adding or removing items is reported by
    /// the ObservableCollection itself.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<Node> MapNodeList
    {
      get
      {
        return this.mapNodeList;
      }
      set
      {
        this.mapNodeList = value;
        this.OnPropertyChanged("MapNodeList");
      }
    }

    public System.Collections.ObjectModel.ObservableCollection<Node> WebFeatureNodeList
    {
      get
      {
        return this.webFeatureNodeList;
      }
      set
      {
        this.webFeatureNodeList = value;
        this.OnPropertyChanged("WebFeatureNodeList");
      }
    }

    public System.Collections.ObjectModel.ObservableCollection<Node> DocFeatureNodeList
    {
      get
      {
        return this.docFeatureNodeList;
      }
      set
      {
        this.docFeatureNodeList = value;
        this.OnPropertyChanged("DocFeatureNodeList");
      }
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The setters pass the property name explicitly. When no argument is given, CallerMemberName
    /// fills in the calling member's name.
    /// </summary>
    internal protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// All three lists start empty rather than null, so the handlers can enumerate them at once.
    /// </summary>
    public ContentDisplayControlViewModel()
    {
      mapNodeList = new System.Collections.ObjectModel.ObservableCollection<Node>();
      webFeatureNodeList = new System.Collections.ObjectModel.ObservableCollection<Node>();
      docFeatureNodeList = new System.Collections.ObjectModel.ObservableCollection<Node>();
    }



    /// <summary>
    /// Parameter must be object[] {list, node}. The list is compared by reference with the backing
    /// fields to choose between map removal and web feature removal. Any other list, including the
    /// document feature list, changes nothing, but the event is still marked handled.
    /// </summary>
    public void RemoveNode_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      object[] parameters = e.Parameter as object[];
      Node node = parameters[1] as Node;
      System.Collections.ObjectModel.ObservableCollection<Node> nodeList = parameters[0] as System.Collections.ObjectModel.ObservableCollection<Node>;

      if (nodeList == mapNodeList)
      {
        RemoveMap(node);
      }
      else if (nodeList == webFeatureNodeList)
      {
        RemoveWebFeature(node);
      }
      e.Handled = true;
    }

    /// <summary>
    /// 导出所有影像地图图层
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void ExtractAllMapLayer_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      // 提取图层的逻辑
      ExtractMapLayerImage(ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers);

      // The layers come from the current document's entry in ArcGISInfoDic, so every layer there
      // gets its own save dialog.
      e.Handled = true;
    }


    /// <summary>
    /// Shows one save dialog per layer, in list order. The suggested name joins the drawing's file
    /// name without its extension and the layer name: drawing Site.dwg and layer Imagery give
    /// Site_Imagery. Only the image for the current viewport is copied.
    /// </summary>
    public void ExtractMapLayerImage(List<JsonMapImageDetail> mapDetailList)
    {
      mapDetailList.ForEach(mapDetail =>
      {
        System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
        saveFileDialog.Filter = "图片(*.png)|*.png";
        saveFileDialog.FileName = string.Format("{0}_{1}", System.IO.Path.GetFileNameWithoutExtension(CadDocument.Name), mapDetail.Name);
        // The dialog opens before the viewport check. A layer with no tile map for the current
        // viewport still asks for a file name and then copies nothing.
        if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && mapDetail.TileMapDic.Keys.Contains(Ext.CurrentViewportNumber(Cad.Editor)))
        {
          string sourcePath = mapDetail.TileMapDic[Ext.CurrentViewportNumber(Cad.Editor)].CurrentImagePath;
          // Returning from the lambda skips only this layer; ForEach goes on with the next one.
          if (string.IsNullOrEmpty(sourcePath)) return;
          try
          {
            // The dialog has already asked before an existing file is replaced, so it is
            // overwritten.
            File.Copy(sourcePath, saveFileDialog.FileName, true);
            CadConsole.WriteLine("导出 " + mapDetail.Name + " 地图成功！\n");
          }
          catch (Exception)
          {
            CadConsole.WriteLine("导出 " + mapDetail.Name + " 地图失败！\n");
          }
        }
      });
    }


    /// <summary>
    /// 提取影像图层
    /// </summary>
    public void ExtractMapLayer_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      // A parameter that is not a Node returns early, and the event is not marked handled.
      Node node = e.Parameter as Node;
      if (node == null) return;
      JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
      if (mapDetail != null)
      {
        // The single layer is wrapped in a list so it goes through the same dialog-and-copy path
        // as exporting all layers.
        ExtractMapLayerImage(new List<JsonMapImageDetail> { mapDetail });
      }

      e.Handled = true;
    }


    /// <summary>
    /// 切换可见性
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void Visibility_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      object[] parameters = e.Parameter as object[];
      // Parameter must be object[] {node, bool}; parameters[1] must hold a bool, or the unboxing
      // cast throws.
      Node node = parameters[0] as Node;
      bool toVisibility = (bool)parameters[1];

      // This is an exact type comparison. A subclass of JsonMapImageDetail is rejected here, even
      // though the as cast below would accept it.
      if (node.WrappedContent.GetType() != typeof(JsonMapImageDetail)) return;

      JsonMapImageDetail jsonMapImageDetail = node.WrappedContent as JsonMapImageDetail;

      if (jsonMapImageDetail != null)
      {
        SwitchVisibility(jsonMapImageDetail, toVisibility);

        // 将影像图层置顶
        int index = this.MapNodeList.IndexOf(node);
        // When a layer other than the first is shown, the first layer is erased from every
        // viewport and then drawn again, so its draw starts after the newly shown one. A node that
        // is not in the list gives index -1 and also takes this path.
        if (toVisibility && index != 0)
        {
          JsonMapImageDetail bottomMapDetail = this.MapNodeList[0].WrappedContent as JsonMapImageDetail;
          if (bottomMapDetail != null)
          {
            // A hidden first layer has nothing on screen, so there is nothing to redraw.
            if (!bottomMapDetail.Visible)
            {
              return;
            }

            foreach (int i in CadHelper.GetAllViewportNumber())
            {
              if (bottomMapDetail.TileMapDic.Keys.Contains(i))
              {
                bottomMapDetail.TileMapDic[i].Abort = true;
                bottomMapDetail.TileMapDic[i].EraseTransient();
              }
            }
            // Blocks the calling thread for 300 ms between erasing the first layer and redrawing
            // it.
            Thread.Sleep(300);
            // Visible is true at this point, so this redraws the first layer in every viewport
            // that has a tile map for it.
            SwitchVisibility(bottomMapDetail, bottomMapDetail.Visible);
          }
        }
      }
      else return;
    }


    /// <summary>
    /// Sets Visible first, then walks every viewport number from CadHelper and touches only the
    /// viewports present in TileMapDic. Abort is cleared before each asynchronous draw and set
    /// before each erase.
    /// </summary>
    public void SwitchVisibility(JsonMapImageDetail jsonMapImageDetail, bool toVisible)
    {
      if (toVisible)
      {
        jsonMapImageDetail.Visible = true;
        foreach (int i in CadHelper.GetAllViewportNumber())
        {
          if (jsonMapImageDetail.TileMapDic.Keys.Contains(i))
          {
            jsonMapImageDetail.TileMapDic[i].Abort = false;
            jsonMapImageDetail.TileMapDic[i]?.DrawTransientImageAsync(true, CadDocument.FullPath);
          }
        }
      }
      else
      {
        jsonMapImageDetail.Visible = false;
        foreach (int i in CadHelper.GetAllViewportNumber())
        {
          if (jsonMapImageDetail.TileMapDic.Keys.Contains(i))
          {
            jsonMapImageDetail.TileMapDic[i].Abort = true;
            jsonMapImageDetail.TileMapDic[i].EraseTransient();
          }
        }
      }
    }


    /// <summary>
    /// 清除所有影像地图图层
    /// </summary>
    public void RemoveAllMaps(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      // Each layer is removed through ArcGISCommand inside the loop. The list is cleared only
      // after the loop, because removing items while enumerating an ObservableCollection throws.
      foreach (Node node in mapNodeList)
      {
        JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
        if (mapDetail != null)
        {
          ArcGISCommand.RemoveMapLayer(mapDetail);
        }
      }
      mapNodeList.Clear();
      e.Handled = true;
    }


    /// <summary>
    /// 当影像描述配置文件存在时有效，自动切换影像是否动态请求
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void SwitchDynamicState_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;

      JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
      if (mapDetail != null)
      {
        // Copies node.IsDynamic onto mapDetail.Dynamic. A node whose content is not a map layer is
        // only marked handled.
        if (node.IsDynamic)
        {
          mapDetail.Dynamic = true;
        }
        else
        {
          mapDetail.Dynamic = false;
        }
      }

      e.Handled = true;
    }


    /// <summary>
    /// 刷新选定的影像图层
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void RedrawMapLayer_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      // Under a document lock, writes the tiled viewport state to the database before redrawing.
      // Any exception is swallowed, and the redraw still runs.
      try
      {
        using (Cad.LockDocument)
        {
          Cad.Editor.UpdateTiledViewportsInDatabase();
        }
      }
      catch (System.Exception)
      { }


      Node node = e.Parameter as Node;
      if (node == null) return;

      JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
      if (mapDetail != null)
      {
        // Redraws only in the current viewport, and only when the layer is visible.
        RedrawMapLayer(mapDetail);
      }

      e.Handled = true;
    }


    /// <summary>
    /// Does the same viewport update as the single-layer redraw, then redraws each map node in list
    /// order.
    /// </summary>
    public void RedrawAllMapLayers_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      try
      {
        using (Cad.LockDocument)
        {
          Cad.Editor.UpdateTiledViewportsInDatabase();
        }
      }
      catch (System.Exception)
      { }


      foreach (Node node in mapNodeList)
      {
        JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
        if (mapDetail != null)
        {
          RedrawMapLayer(mapDetail);
        }
      }
      e.Handled = true;
    }


    private void RedrawMapLayer(JsonMapImageDetail mapDetail)
    {
      // Hidden layers, and layers with no tile map for the current viewport, are skipped without
      // any message.
      if (mapDetail.Visible && mapDetail.TileMapDic.Keys.Contains(Ext.CurrentViewportNumber(Cad.Editor)))
      {
        // The ?. skips a null tile map stored under an existing key.
        mapDetail.TileMapDic[Ext.CurrentViewportNumber(Cad.Editor)]?.DrawTransientImageAsync(true, CadDocument.FullPath);
      }

    }



    /// <summary>
    /// 调整影像图层透明度
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void AdjustTransparency_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;

      JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
      if (mapDetail != null)
      {
        try
        {
          using (Cad.LockDocument)
          {
            Cad.Editor.UpdateTiledViewportsInDatabase();
          }
        }
        catch (System.Exception)
        { }

        TransparencyControl tct = new TransparencyControl(mapDetail);
        // The mouse position is measured relative to the sender, which must be a UserControl for
        // this cast and the ones below.
        var mouseX = System.Windows.Input.Mouse.GetPosition(sender as System.Windows.Controls.UserControl).X;
        var mouseY = System.Windows.Input.Mouse.GetPosition(sender as System.Windows.Controls.UserControl).Y;
        // PointToScreen gives device pixels, while Top and Left take device-independent units, so
        // the point is divided by DPI/96. At 144 DPI, dpiScale is 1.5 and a screen X of 900 becomes 600.
        using System.Drawing.Graphics screenGraphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
        double dpiScale = screenGraphics.DpiX / 96;

        tct.Top = (sender as System.Windows.Controls.UserControl).PointToScreen(new System.Windows.Point(mouseX, mouseY)).Y / dpiScale;
        tct.Left = (sender as System.Windows.Controls.UserControl).PointToScreen(new System.Windows.Point(mouseX, mouseY)).X / dpiScale;

        tct.Show();

      }

      e.Handled = true;
    }


    /// <summary>
    /// 定位到影像图层
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void IdentifyMapLayer_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;

      JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
      if (mapDetail != null)
      {
        ArcGISCommand.IdentifyMapLayer(mapDetail);
      }

      e.Handled = true;
    }


    /// <summary>
    /// 缩放到所有影像图层范围
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void ZoomToAllMapExtents_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      // Only layers with a FullExtent add to the zoom box, and z is fixed at 0. The first one
      // replaces the default extents, which hold the origin.
      Extents3d extents3d = new Extents3d();
      // Tells whether a layer extent has already been taken, so the first box replaces the
      // starting extents and later boxes widen them.
      bool bHasExtents = false;

      foreach (Node node in mapNodeList)
      {
        JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
        if (mapDetail != null && mapDetail.FullExtent != null)
        {
          BoundingBox box = mapDetail.FullExtent;
          Extents3d tempExtents3d = new Extents3d(new Point3d(box.XMin, box.YMin, 0), new Point3d(box.XMax, box.YMax, 0));
          // Example: boxes (0,0)-(10,10) and (5,-5)-(20,8) combine to (0,-5)-(20,10).
          if (bHasExtents)
            extents3d.AddExtents(tempExtents3d);
          else
            extents3d = tempExtents3d;
          bHasExtents = true;
        }
      }
      // ZoomToView runs even when no layer had a FullExtent; it then uses the untouched starting
      // extents.
      CadHelper.ZoomToView(new BoundingBox(extents3d.MinPoint.X, extents3d.MinPoint.Y, extents3d.MaxPoint.X, extents3d.MaxPoint.Y));
      e.Handled = true;
    }


    /// <summary>
    /// 缩放到影像图层范围
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void ZoomToMapExtents_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;

      JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
      if (mapDetail != null)
      {
        // A layer without a FullExtent returns before the event is marked handled.
        if (mapDetail.FullExtent == null) return;
        CadHelper.ZoomToView(mapDetail.FullExtent);
      }

      e.Handled = true;
    }


    /// <summary>
    /// 将当前影像图层置顶
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void TopLayerCb_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;


      JsonMapImageDetail jsonMapImageDetail = node.WrappedContent as JsonMapImageDetail;
      if (jsonMapImageDetail != null)
      {
        // Moves the node to index 0, and moves the same layer to index 0 of the document's
        // WorldMapLayers, so the two orders stay in step. Only a visible layer is redrawn on top.
        MapNodeList.Remove(node);
        MapNodeList.Insert(0, node);
        ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.Remove(jsonMapImageDetail);
        ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.Insert(0, jsonMapImageDetail);
        if (jsonMapImageDetail.Visible)
        {
          ArcGISCommand.RedrawTopMapLayer(jsonMapImageDetail);
        }
      }
    }


    public void MapLayerSnapshotCb_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      ArcGISCommand.Entry_Snapshot();
    }


    /// <summary>
    /// 打开图层的描述页面
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void MapProperty_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;

      JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
      if (mapDetail != null)
      {
        // Opens AboutMapUri when it is set, otherwise SourceUri. UseShellExecute hands the URI to
        // the shell, so its registered handler opens it.
        if (string.IsNullOrEmpty(mapDetail.AboutMapUri))
        {
          System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mapDetail.SourceUri) { UseShellExecute = true });
        }
        else
        {
          System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mapDetail.AboutMapUri) { UseShellExecute = true });
        }
      }

      e.Handled = true;
    }


    /// <summary>
    /// 移除影像图层
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void RemoveMap_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;

      RemoveMap(node);
      e.Handled = true;
    }

    /// <summary>
    /// The node leaves the list even when it wraps no JsonMapImageDetail; only map layers are
    /// passed to ArcGISCommand.
    /// </summary>
    private void RemoveMap(Node node)
    {
      JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
      if (mapDetail != null)
      {
        ArcGISCommand.RemoveMapLayer(mapDetail);
      }

      mapNodeList.Remove(node);
    }

    public void ZoomToAllFeatureExtents_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      // Collects the OriginalIDs pairs of every web feature layer into one list, so a single zoom
      // covers all of them. The null second argument passes no sub-layer id, unlike
      // ZoomToSubLayerExtent_Executed.
      List<object[]> oidsCoupleList = new List<object[]>();
      foreach (Node featureNode in webFeatureNodeList)
      {
        WebFeatureLayerInfo webFeatureLayerInfo = featureNode.WrappedContent as WebFeatureLayerInfo;
        if (webFeatureLayerInfo != null)
        {
          oidsCoupleList.AddRange(webFeatureLayerInfo.OriginalIDs);
        }
      }
      ArcGISCommand.ZoomToFeatureLayer(oidsCoupleList, null);
    }


    /// <summary>
    /// 打开属性表
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void OpenAttributesTable_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;

      WebFeatureLayerInfo webFeatureLayer = node.WrappedContent as WebFeatureLayerInfo;
      if (webFeatureLayer != null)
      {
        // Passes an empty second argument, where IdentifySubLayer_Executed passes the leaf's
        // NodeName.
        ArcGISCommand.OpenAttributesTable(webFeatureLayer.ServiceFullName, "");
      }

      e.Handled = true;
    }


    public void IdentifyWebFeature_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;

      WebFeatureLayerInfo webFeatureLayer = node.WrappedContent as WebFeatureLayerInfo;
      if (webFeatureLayer != null)
      {
        ArcGISCommand.IdentifyFeature(false, webFeatureLayer.ServiceFullName, "");
      }
      else if (!string.IsNullOrEmpty(node.FatherNodeName))
      {
        // In this branch the node wraps no WebFeatureLayerInfo, so its parent is looked up by name
        // in the top-level list. For service Roads and leaf Width, the id field name is
        // ESRI_Roads_Width.
        WebFeatureLayerInfo fatherLayerInfo = (webFeatureNodeList.FirstOrDefault(n => n.NodeName == node.FatherNodeName)).WrappedContent as WebFeatureLayerInfo;
        string idFieldName = string.Format("ESRI_{0}_{1}", fatherLayerInfo.ServiceFullName, node.NodeName);
        ArcGISCommand.IdentifyFeature(false, fatherLayerInfo.ServiceFullName, idFieldName);
      }

      e.Handled = true;
    }


    /// <summary>
    /// 清除选定的要素服务图层
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void RemoveWebFeature_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;

      RemoveWebFeature(node);
      e.Handled = true;
    }



    /// <summary>
    /// 清除所有要素服务图层
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void RemoveAllWebFeatures(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      // As with map layers, the list is cleared only after the loop, because removing items during
      // enumeration throws.
      foreach (Node node in webFeatureNodeList)
      {
        WebFeatureLayerInfo webFeatureLayer = node.WrappedContent as WebFeatureLayerInfo;
        if (webFeatureLayer != null)
        {
          ArcGISCommand.RemoveWebFeature(webFeatureLayer);
        }
      }
      webFeatureNodeList.Clear();
      e.Handled = true;
    }


    private void RemoveWebFeature(Node node)
    {
      WebFeatureLayerInfo webFeatureLayer = node.WrappedContent as WebFeatureLayerInfo;
      if (webFeatureLayer != null)
      {
        ArcGISCommand.RemoveWebFeature(webFeatureLayer);
      }

      // The node is removed from the list even when it wraps no WebFeatureLayerInfo.
      webFeatureNodeList.Remove(node);

    }


    /// <summary>
    /// 修改要素服务的锁定状态，实体树只显示所有被锁定的要素
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void ChangeWebFeatureLockStatusCb_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;

      WebFeatureLayerInfo webFeatureLayer = node.WrappedContent as WebFeatureLayerInfo;
      if (webFeatureLayer == null) return;

      // 修改对象杠杆单击事件状态
      // 是服务图层
      ArcGISCommand.IsRegisterDBObjectModifiedEvent(false);

      // Only a top-level node, one with no FatherNodeName, copies its lock state to all of its
      // leaves. ArcGISCommand then receives the node's own name and lock state in either case.
      if (string.IsNullOrEmpty(node.FatherNodeName))
      {
        node.Nodes.ForEach(leafNode => leafNode.IsLocked = node.IsLocked);
      }

      ArcGISCommand.WebFeatureLayerLockStatusControl(false, node.IsLocked, node.NodeName);
    }

    /// <summary>
    /// 缩放到要素
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void ZoomToFeatureExtent_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {

      Node node = e.Parameter as Node;
      if (node == null) return;

      WebFeatureLayerInfo webFeatureLayer = node.WrappedContent as WebFeatureLayerInfo;
      if (webFeatureLayer != null)
      {
        // Zooms over this layer's OriginalIDs, with no sub-layer id.
        ArcGISCommand.ZoomToFeatureLayer(webFeatureLayer.OriginalIDs, null);
      }
    }


    /// <summary>
    /// 缩放到字段
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void ZoomToSubLayerExtent_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {

      object[] parameters = e.Parameter as object[];
      Node node = parameters[0] as Node;
      Node fatherNode = null;
      if (node != null)
      {
        // Parameter must be object[] {leaf, parent}. A missing leaf or parent returns before
        // anything is zoomed.
        fatherNode = parameters[1] as Node;
        if (fatherNode == null) return;
      }
      else
      {
        return;
      }
      // The id is built from the leaf's FatherNodeName, not from fatherNode's name. Father Parcels
      // and leaf Owner give ESRI_Parcels_Owner.
      string webFeatureId = string.Format("ESRI_{0}", node.FatherNodeName);
      string subLayerId = string.Format("{0}_{1}", webFeatureId, node.NodeName);

      WebFeatureLayerInfo webFeatureLayer = fatherNode.WrappedContent as WebFeatureLayerInfo;

      if (webFeatureLayer != null)
      {
        ArcGISCommand.ZoomToFeatureLayer(webFeatureLayer.OriginalIDs, subLayerId);
      }
    }


    /// <summary>
    /// 定位到要素字段
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void IdentifySubLayer_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {

      Node node = e.Parameter as Node;
      if (node == null) return;

      // 要素服务的叶节点
      ArcGISCommand.OpenAttributesTable(node.FatherNodeName, node.NodeName);
    }


    /// <summary>
    /// 修改要素字段的锁定状态，实体树只显示所有被锁定的字段
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void ChangeWebFeatureLeafLockStatusCb_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      Node node = e.Parameter as Node;
      if (node == null) return;

      // 修改对象杠杆单击事件状态
      ArcGISCommand.IsRegisterDBObjectModifiedEvent(false);

      // The leaf's own lock state goes to ArcGISCommand before the parent's state is recomputed.
      ArcGISCommand.WebFeatureLayerLockStatusControl(false, node.IsLocked, node.NodeName);

      // 是叶图层
      if (!string.IsNullOrEmpty(node.FatherNodeName))
      {
        Node fatherNode = webFeatureNodeList.First(featureNode => featureNode.NodeName == node.FatherNodeName);
        if (fatherNode == null) return;

        // Unlocking any leaf unlocks the parent at once. Locking a leaf locks the parent only when
        // every leaf is locked: with three leaves, two already locked, locking the third locks the
        // parent.
        if (!node.IsLocked)
        {
          fatherNode.IsLocked = false;
          return;
        }

        bool allLocked = true;
        foreach (Node leafNode in fatherNode.Nodes)
        {
          if (!leafNode.IsLocked)
          {
            allLocked = false;
            break;
          }
        }
        fatherNode.IsLocked = allLocked;
      }
    }

  }
}
