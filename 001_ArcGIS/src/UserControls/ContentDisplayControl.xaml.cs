/*
 * Code-behind for a WPF control that shows a tree of map image layers and web feature layers. Most
 * context menu commands are forwarded to the view model taken from the DataContext. The
 * code-behind itself keeps menu check marks in step with the view model's node lists whenever a
 * menu opens, and it hides separators that would stand next to nothing. It also handles the "all"
 * items, which apply dynamic state, visibility, locking or transparency to every node, and it
 * starts feature selection. Mouse wheel input over the panel goes to its scroll viewer.
 */
using ArcGIS.Forms;
using ArcGIS.WebFeature;
using ArcGIS.WorldMapImage;
using CADFramework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ArcGIS.UserControls
{
	public partial class ContentDisplayControl : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Read once in the constructor and shared by every handler below; the handlers assume it
		/// is not null.
		/// </summary>
		private ContentDisplayControlViewModel viewModel;

		public ContentDisplayControl()
		{
			InitializeComponent();
			this.UseTheScrollViewerScrolling(this.skPanel);
			// The DataContext must already hold a ContentDisplayControlViewModel once
			// InitializeComponent returns; otherwise this is null and binding the first handler
			// below throws.
			this.viewModel = base.DataContext as ContentDisplayControlViewModel;
			this.removeNodeCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.RemoveNode_Executed);
			this.zoomToAllMapExtentsCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.ZoomToAllMapExtents_Executed);
			this.extractAllMapLayerCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.ExtractAllMapLayer_Executed);
			this.extractMapLayerCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.ExtractMapLayer_Executed);
			this.removeAllMapsCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.RemoveAllMaps);
			this.switchDynamicStateCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.SwitchDynamicState_Executed);
			this.redrawMapLayerCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.RedrawMapLayer_Executed);
			this.redrawAllMapLayersCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.RedrawAllMapLayers_Executed);
			this.adjustTransparencyCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.AdjustTransparency_Executed);
			this.identifyMapLayerCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.IdentifyMapLayer_Executed);
			this.zoomToMapExtentsCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.ZoomToMapExtents_Executed);
			this.TopLayerCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.TopLayerCb_Executed);
			this.mapLayerSnapshotCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.MapLayerSnapshotCb_Executed);
			this.mapPropertyCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.MapProperty_Executed);
			this.removeMapCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.RemoveMap_Executed);
			this.visibilityCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.Visibility_Executed);
			this.removeAllWebFeatures.Executed += new ExecutedRoutedEventHandler(this.viewModel.RemoveAllWebFeatures);
			this.openAttributesTableCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.OpenAttributesTable_Executed);
			this.identifyWebFeatureCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.IdentifyWebFeature_Executed);
			this.removeWebFeatureCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.RemoveWebFeature_Executed);
			this.zoomToFeatureExtentCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.ZoomToFeatureExtent_Executed);
			this.identifySubLayerCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.IdentifySubLayer_Executed);
			this.zoomToAllFeatureExtentsCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.ZoomToAllFeatureExtents_Executed);
			this.zoomToSubLayerCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.ZoomToSubLayerExtent_Executed);
			this.changeWebFeatureLockStatusCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.ChangeWebFeatureLockStatusCb_Executed);
			this.changeWebFeatureLeafLockStatusCb.Executed += new ExecutedRoutedEventHandler(this.viewModel.ChangeWebFeatureLeafLockStatusCb_Executed);
		}

		/// <summary>
		/// Attaches a PreviewMouseWheel handler to the element that copies the device, timestamp
		/// and delta into new MouseWheel args and raises them on that same element, with the sender
		/// as the source.
		/// </summary>
		public void UseTheScrollViewerScrolling(FrameworkElement fElement)
		{
			fElement.PreviewMouseWheel += delegate (object sender, MouseWheelEventArgs e)
			{
				// A fresh event args object is needed because the tunnelling preview args cannot
				// be re-raised as the bubbling MouseWheel event. The original is marked handled, so
				// that the scroll viewer gets the wheel once and the tree views not at all.
				e.Handled = true;
				MouseWheelEventArgs mouseWheelEventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
				mouseWheelEventArgs.RoutedEvent = UIElement.MouseWheelEvent;
				mouseWheelEventArgs.Source = sender;
				fElement.RaiseEvent(mouseWheelEventArgs);
			};
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Runs on every Loaded event and adds the dictionary held by lanSetting.TransTable to
			// this control's merged resources.
			base.Resources.MergedDictionaries.Add(RxEntryPoint<ArcGISLocalSetting>.lanSetting.TransTable);
		}

		/// <summary>
		/// Shared by every context menu, and also called at the end of MapLayerRootMenu_Opened.
		/// </summary>
		private void ContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			ContextMenu contextMenu = (ContextMenu)sender;
			if (contextMenu.Name == "WebFeatureRootMenu")
			{
				// On the web feature root menu, item 1 shows whether every web feature node is
				// locked; it stays checked when the list is empty.
				MenuItem allLockMenuItem = contextMenu.Items[1] as MenuItem;
				allLockMenuItem.IsChecked = true;
				foreach (Node webFeatureNode in this.viewModel.WebFeatureNodeList)
				{
					if (!webFeatureNode.IsLocked)
					{
						allLockMenuItem.IsChecked = false;
						break;
					}
				}
			}
			// Collapses a separator unless a visible MenuItem lies on both sides before the next
			// visible separator. Example: in [A visible, S1, B collapsed, S2, C visible], S1 finds
			// A before it but meets S2 after it, so S1 collapses; S2 then skips B and the
			// collapsed S1, finds A before and C after, and stays visible.
			for (int i = 0; i < contextMenu.Items.Count; i++)
			{
				if (contextMenu.Items[i] is Separator)
				{
					bool hasItemBefore = false;
					bool found = false;
					for (int j = i - 1; j >= 0; j--)
					{
						Control control = contextMenu.Items[j] as Control;
						if (control != null && control.Visibility == Visibility.Visible)
						{
							if (control is Separator)
							{
								break;
							}
							if (control is MenuItem)
							{
								hasItemBefore = true;
								break;
							}
						}
					}
					for (int k = i + 1; k < contextMenu.Items.Count; k++)
					{
						Control nextControl = contextMenu.Items[k] as Control;
						if (nextControl != null && nextControl.Visibility == Visibility.Visible)
						{
							if (nextControl is Separator)
							{
								break;
							}
							if (nextControl is MenuItem)
							{
								found = true;
								break;
							}
						}
					}
					// Only collapses; this method never makes a separator visible again.
					if (!hasItemBefore || !found)
					{
						(contextMenu.Items[i] as Separator).Visibility = Visibility.Collapsed;
					}
				}
			}
		}

		/// <summary>
		/// Depends on fixed positions: item 2 is the all-dynamic toggle and item 3 is the
		/// all-visible toggle, so reordering the menu in XAML breaks this.
		/// </summary>
		private void MapLayerRootMenu_Opened(object sender, RoutedEventArgs e)
		{
			ContextMenu contextMenu = (ContextMenu)sender;
			MenuItem menuItem = contextMenu.Items[2] as MenuItem;
			MenuItem visibilityMenuItem = contextMenu.Items[3] as MenuItem;
			int dynamicCount = 0;
			foreach (Node mapNode in this.viewModel.MapNodeList)
			{
				if (mapNode.IsDynamic)
				{
					dynamicCount++;
				}
			}
			int visibleCount = 0;
			foreach (Node mapNode in this.viewModel.MapNodeList)
			{
				if (mapNode.IsSelected.Value)
				{
					visibleCount++;
				}
			}
			// Checked only when every map node is dynamic; with no map nodes both counts are 0, so
			// both items show checked.
			if (dynamicCount == this.viewModel.MapNodeList.Count)
			{
				menuItem.IsChecked = true;
			}
			else
			{
				menuItem.IsChecked = false;
			}
			if (visibleCount == this.viewModel.MapNodeList.Count)
			{
				visibilityMenuItem.IsChecked = true;
			}
			else
			{
				visibilityMenuItem.IsChecked = false;
			}
			this.ContextMenu_Opened(sender, e);
		}

		/// <summary>
		/// Uses the clicked item's IsChecked as the new state and writes it to both the node's
		/// IsDynamic and its wrapped JsonMapImageDetail.Dynamic.
		/// </summary>
		private void DynamicAllMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			foreach (Node mapNode in this.viewModel.MapNodeList)
			{
				JsonMapImageDetail jsonMapImageDetail = mapNode.WrappedContent as JsonMapImageDetail;
				jsonMapImageDetail.Dynamic = (mapNode.IsDynamic = menuItem.IsChecked);
			}
		}

		private void VisibilityAllMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			int index = this.viewModel.MapNodeList.Count;
			// Walks the indices from last to first; with Count 3 the test sees 3, 2 and 1, so the
			// body runs for 2, 1 and 0.
			while (index-- > 0)
			{
				JsonMapImageDetail jsonMapImageDetail = this.viewModel.MapNodeList[index].WrappedContent as JsonMapImageDetail;
				this.viewModel.MapNodeList[index].IsSelected = menuItem.IsChecked;
				// Besides setting the node's IsSelected flag, each layer's visibility is also
				// switched through the view model.
				this.viewModel.SwitchVisibility(jsonMapImageDetail, menuItem.IsChecked);
			}
		}

		private void LockAllLayersMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// Calls IsRegisterDBObjectModifiedEvent(false) before any lock flags change.
			ArcGISCommand.IsRegisterDBObjectModifiedEvent(false);
			MenuItem menuItem = sender as MenuItem;
			foreach (Node webFeatureNode in this.viewModel.WebFeatureNodeList)
			{
				webFeatureNode.IsLocked = menuItem.IsChecked;
				// Only direct child nodes are updated, not deeper levels.
				webFeatureNode.Nodes.ForEach(delegate (Node childNode)
				{
					childNode.IsLocked = menuItem.IsChecked;
				});
			}
			ArcGISCommand.WebFeatureLayerLockStatusControl(true, menuItem.IsChecked, "");
		}

		private void TransparencyAllMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// Each transparency item stores its value as a numeric string in Tag; a non-numeric
			// Tag makes int.Parse throw.
			int transparency = int.Parse((string)(sender as MenuItem).Tag);
			foreach (Node node in this.viewModel.MapNodeList)
			{
				JsonMapImageDetail mapDetail = node.WrappedContent as JsonMapImageDetail;
				TransparencyControl.AdjustTransparency(mapDetail, transparency, false);
			}
		}

		/// <summary>
		/// Here the node comes from the submenu's Tag. Exactly the child whose Tag number equals
		/// the layer's current Transparency gets checked, which also clears the mark left by an
		/// earlier click.
		/// </summary>
		private void TransparencyMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			Node node = menuItem.Tag as Node;
			if (node == null)
			{
				return;
			}
			JsonMapImageDetail jsonMapImageDetail = node.WrappedContent as JsonMapImageDetail;
			if (jsonMapImageDetail != null)
			{
				for (int i = 0; i < menuItem.Items.Count; i++)
				{
					MenuItem subMenuItem = menuItem.Items[i] as MenuItem;
					if (jsonMapImageDetail.Transparency == int.Parse((string)subMenuItem.Tag))
					{
						subMenuItem.IsChecked = true;
					}
					else
					{
						subMenuItem.IsChecked = false;
					}
				}
			}
		}

		private void TransparencyMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			int transparency = int.Parse((string)menuItem.Tag);
			// Here the node comes from the parent submenu's DataContext, not from its Tag as in
			// TransparencyMenuItem_SubmenuOpened.
			Node node = ((MenuItem)menuItem.Parent).DataContext as Node;
			if (node == null)
			{
				return;
			}
			JsonMapImageDetail jsonMapImageDetail = node.WrappedContent as JsonMapImageDetail;
			if (jsonMapImageDetail != null)
			{
				TransparencyControl.AdjustTransparency(jsonMapImageDetail, transparency, false);
			}
			// Sibling items are not unchecked here; they are corrected the next time the submenu
			// opens.
			menuItem.IsChecked = true;
		}

		private void SelectFeatures_MenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			MenuItem parentMenuItem = menuItem.Parent as MenuItem;
			Node node;
			if (parentMenuItem == null || (node = (parentMenuItem.DataContext as Node)) == null)
			{
				return;
			}
			WebFeatureLayerInfo webFeatureLayerInfo = node.WrappedContent as WebFeatureLayerInfo;
			if (webFeatureLayerInfo == null)
			{
				return;
			}
			WebFeatureSelector webFeatureSelector = new WebFeatureSelector(webFeatureLayerInfo, null);
			// The clicked item's position in its submenu picks the action: 0 selects all, 1
			// selects objects, 2 opens the selector dialog, and any other position does nothing. A
			// null sub-layer name is passed here, whereas the sub-layer handler passes a composed
			// name.
			switch (parentMenuItem.Items.IndexOf(menuItem))
			{
				case 0:
					{
						webFeatureSelector.SelectAllFromWebFeature(null);
						break;
					}
				case 1:
					{
						webFeatureSelector.SelectObjectsFromWebFeature(null);
						break;
					}
				case 2:
					{
						webFeatureSelector.ShowDialog();
						break;
					}
			}
		}

		private void SelectFeaturesFromSubLayer_MenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = sender as MenuItem;
			MenuItem parentMenuItem = menuItem.Parent as MenuItem;
			Node node;
			if (parentMenuItem == null || (node = (parentMenuItem.DataContext as Node)) == null)
			{
				return;
			}
			// Finds the owning web feature node by matching its NodeName to this node's
			// FatherNodeName, taking the first match.
			WebFeatureLayerInfo webFeatureLayerInfo = (from p in this.viewModel.WebFeatureNodeList
													   where p.NodeName == node.FatherNodeName
													   select p).FirstOrDefault<Node>().WrappedContent as WebFeatureLayerInfo;
			if (webFeatureLayerInfo == null)
			{
				return;
			}
			WebFeatureSelector webFeatureSelector = new WebFeatureSelector(webFeatureLayerInfo, null);
			// For example, ServiceFullName "Roads" and node "Bridges" give "ESRI_Roads_Bridges".
			string subLayerName = string.Format("ESRI_{0}_{1}", webFeatureLayerInfo.ServiceFullName, node.NodeName);
			// Only positions 0 (select all) and 1 (select objects) act here; this submenu has no
			// dialog entry.
			int index = parentMenuItem.Items.IndexOf(menuItem);
			if (index != 0)
			{
				if (index != 1)
				{
					return;
				}
				webFeatureSelector.SelectObjectsFromWebFeature(subLayerName);
			}
			else
			{
				webFeatureSelector.SelectAllFromWebFeature(subLayerName);
				return;
			}
		}

		/// <summary>
		/// Only Button sources are examined; any other source leaves the node null and returns
		/// false. On false the out value may be the fresh empty instance or null.
		/// </summary>
		private bool GetWebFeatureInfo(object objSource, out WebFeatureLayerInfo webFeatureInfo)
		{
			webFeatureInfo = new WebFeatureLayerInfo();
			Node node = null;
			if (objSource is Button)
			{
				Button button = objSource as Button;
				if (button == null || button.DataContext == null || !(button.DataContext is Node))
				{
					return false;
				}
				node = (button.DataContext as Node);
			}
			if (node == null || node.WrappedContent == null)
			{
				return false;
			}
			webFeatureInfo = (node.WrappedContent as WebFeatureLayerInfo);
			return webFeatureInfo != null;
		}

		private void TreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Starts the upward search at OriginalSource, the element actually clicked, which may
			// be deep inside the item template.
			TreeViewItem treeViewItem = this.VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;
			if (treeViewItem != null)
			{
				// Focusing the item on right-click, and marking the event handled, makes the item
				// under the pointer the focused one before its context menu appears.
				treeViewItem.Focus();
				e.Handled = true;
			}
		}

		private DependencyObject VisualUpwardSearch<T>(DependencyObject source)
		{
			// Matches the exact type only, so subclasses of T are skipped; returns null when the
			// root is passed without a match.
			while (source != null && source.GetType() != typeof(T))
			{
				source = VisualTreeHelper.GetParent(source);
			}
			return source;
		}

		private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Commands bound to this handler are always enabled.
			e.CanExecute = true;
		}

		private void CommandTodoCb_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Commands bound to this handler are always disabled.
			e.CanExecute = false;
		}
	}
}
