using ArcGIS.CoordinateSystem;
using ArcGIS.DocumentFeature;
using ArcGIS.Common;
using Gssoft.Gscad.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Colors;
using System.Globalization;
using Gssoft.Gscad.EditorInput;
using System.Web;
using Point = System.Windows.Point;
using System.Windows.Interop;
using System.Drawing.Imaging;
using RxManaged;
using ArcGIS.UserControls;
using System.IO;
using System.Windows.Threading;
using System.ComponentModel;
using ArcGIS.WorldMapImage;
using static ArcGIS.ArcGISCommand;
using ArcGIS.Forms;
using Gssoft.Gscad.ApplicationServices;
using static ArcGIS.Common.CommonHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Media;
using System.Resources;
using System.Windows.Controls;
using static ArcGIS.Common.Ext;
using RadioButton = System.Windows.Controls.RadioButton;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using static ArcGIS.CoordinateSystem.XmlCoordinateSystem;
using CADFramework;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Media.TextFormatting;
using System.Text;
using ArcGIS.WebFeature;
using System.Net;
using Environment = System.Environment;
using ArcGIS.TransientHelper;
using System.Security.Cryptography;
using System.Net.Http;
using Exception = System.Exception;
using BoundingBox = CADFramework.Common.BoundingBox;

#pragma warning disable CA1416

namespace ArcGIS
{
    /// <summary>
    /// Instance members handle reactor and theme events, while the command bodies are static and
    /// share state only through the static fields below, so every per-drawing lookup goes through
    /// ArcGISInfoDic with CadDocument.FullPath as the key. A command that indexes the dictionary
    /// without a Contains check assumes the active drawing already has a record.
    /// </summary>
    public class ArcGISCommand : RxEntryPoint<ArcGISLocalSetting>
    {
        /// <summary>
        /// Captured once when the type is initialized, so a culture change after loading is not
        /// reflected here.
        /// </summary>
        public static readonly string LocalCultureName = CultureInfo.CurrentCulture.Name;
        /// <summary>
        /// The three theme dictionaries are taken from the palette control's resources in
        /// Initialize and kept in fields so they can be added back after the merged list is cleared
        /// on a COLORTHEME change.
        /// </summary>
        private ResourceDictionary darkTheme;
        private ResourceDictionary lightTheme;
        private ResourceDictionary commonStyle;
        /// <summary>
        /// Path of the drawing whose layers the palette currently shows; activation compares
        /// against it to skip a rebuild, and the save handler uses it to detect that the file name
        /// changed.
        /// </summary>
        private string m_currentDocName;
        /// <summary>
        /// EnsurePaletteGuidRecorded searches the profile file text for this exact string, so the
        /// palette constructor and that search must use the same value.
        /// </summary>
        private const string PaletteGuid = "{93053715-452F-46E9-8872-EA01A0E28A33}";
        /// <summary>
        /// The OAuth client the sign-in and the token refresh both name.
        /// </summary>
        public const string ClientId = "arcgisforautocad";

        /// <summary>
        /// Filled by CoordinateHelper.InitCoordinateResources in Initialize. CoordinateList is
        /// searched by Information when a drawing is reopened and by WKID when a feature service
        /// supplies its spatial reference; the projected list is searched for WKID 3857 as the
        /// fallback.
        /// </summary>
        private static List<XmlCoordinateSystem> m_CoordinateList;
        private static List<XmlCoordinateSystem> m_ProjectedCoordinateList;
        private static List<XmlCoordinateSystem> m_GeographicCoordinateList;
        private static List<XmlCoordinateSystem> m_VerticalCoordinateList;
        /// <summary>
        /// Static so that the static IsRegisterDBObjectModifiedEvent can add and remove the
        /// layer-modified handler on the same reactor that Initialize wired.
        /// </summary>
        private static DocReactor m_docReactor;
        private static ContentPaletteSet m_palette;
        /// <summary>
        /// One-second DispatcherTimer used as a debounce for view changes: OnViewChanged starts it
        /// only when idle and the tick handler always stops it, so a burst of view changes produces
        /// one redraw.
        /// </summary>
        private DispatcherTimer m_Timer;
        /// <summary>
        /// Viewport number read at the latest view change; the timer tick redraws tiles for this
        /// viewport only.
        /// </summary>
        private int m_originalVpNum;
        /// <summary>
        /// Set when a view change arrives while VPORTS is the running command, telling the next
        /// tick to add tile maps for new viewports instead of redrawing one viewport; the tick
        /// clears it.
        /// </summary>
        private bool IsViewportsCommand;
        public static List<XmlCoordinateSystem> CoordinateList
        {
            get { return m_CoordinateList; }
            private set { m_CoordinateList = value; }
        }
        public static List<XmlCoordinateSystem> ProjectedCoordinate
        {
            get { return m_ProjectedCoordinateList; }
            private set { m_ProjectedCoordinateList = value; }
        }
        public static List<XmlCoordinateSystem> GeographicCoordinate
        {
            get { return m_GeographicCoordinateList; }
            private set { m_GeographicCoordinateList = value; }
        }
        public static ContentPaletteSet ContentPalette
        {
            get { return m_palette; }
            private set { m_palette = value; }
        }
        /// <summary>
        /// Per-drawing GIS state keyed by full path. Keys are added on document creation, renamed
        /// on a save under a new name and removed on destruction. Dictionary.Add throws on a
        /// duplicate key, which is why every insertion is guarded by a Contains check.
        /// </summary>
        public static Dictionary<string, ArcGISInformation> ArcGISInfoDic { get; set; }
        /// <summary>
        /// A folder named by a fresh GUID under the user temp path, created in Initialize and
        /// deleted with its contents in Terminate; the connection test downloads its images here.
        /// </summary>
        public static string ImageDirectoryTempPath { get; private set; }
        /// <summary>
        /// The order of steps matters: coordinate lists and request builders are ready before any
        /// command, the palette exists before its resources are read for the themes, and the timer
        /// exists before view changes start calling OnViewChanged.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            
            CoordinateHelper.InitCoordinateResources(out m_ProjectedCoordinateList, out m_GeographicCoordinateList, out m_VerticalCoordinateList, out m_CoordinateList);
            NetHelper.InitRequestDictionary();
            ArcGISInfoDic = new Dictionary<string, ArcGISInformation>();
            // The dictionary was created on the line above, so this test passes and the drawing
            // open at load time gets an empty record and becomes current; no saved data is read
            // for it here, since DetectArcGISDictionary only runs from the creation handler.
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
            {
                ArcGISInfoDic.Add(CadDocument.FullPath, new ArcGISInformation());
                m_currentDocName = CadDocument.FullPath;
            }
                // Each handler attached here is detached again in Terminate, and
                // OnDBObjectModified can also be toggled later through
                // IsRegisterDBObjectModifiedEvent.
                m_docReactor = new DocReactor();
            m_docReactor.OnDocumentCreated += M_docReactor_OnDocumentCreated;
            m_docReactor.OnDocumentActivated += M_docReactor_OnDocumentActivated;
            m_docReactor.OnDocumentBeginSave += M_docReactor_OnDocumentBeginSave;
            m_docReactor.OnDocumentDestroyed += M_docReactor_OnDocumentDestroyed;
            m_docReactor.OnViewChanged += M_docReactor_OnViewChanged;
            m_docReactor.OnCommandEnded += M_docReactor_OnCommandEnded;
            m_docReactor.OnDBObjectModified += M_docReactor_OnDBObjectModified;
            Gssoft.Gscad.ApplicationServices.Core.Application.SystemVariableChanged += CADApplication_SystemVariableChanged;

            // A GUID folder name keeps this session's images apart from any other session using
            // the same temp path.
            ImageDirectoryTempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ImageDirectoryTempPath.EnsurePathExist(false);

            // The palette must exist before EnsurePaletteGuidRecorded, which may show and hide it
            // once, and before its resources are read below.
            ContentPalette = new ContentPaletteSet("ArcGIS Contents", PaletteGuid);
            EnsurePaletteGuidRecorded();

            // The palette control's resources must already hold at least three merged dictionaries
            // in the order dark, light, common; a shorter list makes these index reads throw. The
            // chosen theme and the common style are then appended after the originals, and since
            // later merged dictionaries win in WPF lookups, the appended pair decides the look.
            ResourceDictionary resourceDic = ContentPalette.control.Ctrl.Resources;
            darkTheme = resourceDic.MergedDictionaries[0];
            lightTheme = resourceDic.MergedDictionaries[1];
            commonStyle = resourceDic.MergedDictionaries[2];

            // A COLORTHEME value of 0 selects the dark dictionary; any other value selects the
            // light one.
            if (Convert.ToInt32(Cad.SysVar["COLORTHEME"]) == 0)
                resourceDic.MergedDictionaries.Add(darkTheme);
            else
                resourceDic.MergedDictionaries.Add(lightTheme);
            resourceDic.MergedDictionaries.Add(commonStyle);

            // The timer is only configured here; it first starts from OnViewChanged.
            m_Timer = new DispatcherTimer();
            m_Timer.Interval = new TimeSpan(0, 0, 1);
            m_Timer.Tick += M_Timer_Tick;
        }

        /// <summary>
        /// Reports the application identifier the RxEntryPoint base asks for.
        /// </summary>
        public override ApplicationSoftID appId()
        {
            return ApplicationSoftID.kArcGIS;
        }

        /// <summary>
        /// Returns the assembly that contains this class.
        /// </summary>
        public override Assembly assembly()
        {
            return Assembly.GetExecutingAssembly();
        }

        /// <summary>
        /// Releases what Initialize set up: the coordinate lists are cleared and nulled, the timer
        /// is stopped and dropped, the same handlers are detached from the reactor and the
        /// application, and the temp image folder is removed with everything in it.
        /// </summary>
        public override void Terminate()
        {
            base.Terminate();
            CoordinateList?.Clear();
            CoordinateList = null;
            ProjectedCoordinate?.Clear();
            ProjectedCoordinate = null;
            GeographicCoordinate?.Clear();
            GeographicCoordinate = null;
            m_Timer.IsEnabled = false;
            m_Timer.Stop();
            m_Timer = null;
            m_docReactor.OnDocumentCreated -= M_docReactor_OnDocumentCreated;
            m_docReactor.OnDocumentActivated -= M_docReactor_OnDocumentActivated;
            m_docReactor.OnDocumentBeginSave -= M_docReactor_OnDocumentBeginSave;
            m_docReactor.OnDocumentDestroyed -= M_docReactor_OnDocumentDestroyed;
            m_docReactor.OnViewChanged -= M_docReactor_OnViewChanged;
            m_docReactor.OnCommandEnded -= M_docReactor_OnCommandEnded;
            m_docReactor.OnDBObjectModified -= M_docReactor_OnDBObjectModified;
            Gssoft.Gscad.ApplicationServices.Core.Application.SystemVariableChanged -= CADApplication_SystemVariableChanged;
            Directory.Delete(ImageDirectoryTempPath, true);
        }

        /// <summary>
        /// Every command method below passes a static entry to the base RunCommand; by the
        /// convention of these entries 1 means done and 0 means cancelled or refused.
        /// </summary>
        [CommandMethod("ESRI_ImportSchema")]
        public void ESRI_ImportSchema()
        {
            RunCommand(Entry_ImportSchema);
        }

        [CommandMethod("ESRI_SelectCoordinateSystem")]
        public void SelectCoordinateSystem()
        {
            RunCommand(Entry_SelectCoordinateSystem);
        }
        [CommandMethod("ESRI_CoordinateList")]
        public void ShowCoordinateList()
        {
            RunCommand(Entry_CoordinateList);
        }

        [CommandMethod("ESRI_CoordinateTransform")]
        public void CoordinateTransform()
        {
            RunCommand(Entry_CoordinateTransform);
        }

        [CommandMethod("ESRI_RemoveCoordinate")]
        public void RemoveCoordinate()
        {
            RunCommand(Entry_RemoveCoordinate);
        }

        [CommandMethod("ESRI_SelectMapImage")]
        public void SelectMapImage()
        {
            RunCommand(Entry_SelectMapImage);
        }

        [CommandMethod("ESRI_SetProjectAreaFromView")]
        public void SetProjectAreaFromView()
        {
            RunCommand(Entry_SetProjectAreaFromView);
        }

        [CommandMethod("ESRI_SetProjectAreaFromArea")]
        public void SetProjectAreaFromArea()
        {
            RunCommand(Entry_SetProjectAreaFromArea);
        }

        [CommandMethod("ESRI_ZoomToProjectArea")]
        public void ZoomToProjectArea()
        {
            RunCommand(Entry_ZoomToProjectArea);
        }

        [CommandMethod("ESRI_AddDataByUrl")]
        public void AddDataByUrl()
        {
            RunCommand(Entry_AddDataByUrl);
        }
        /// <summary>
        /// Returns 0 when no palette exists, otherwise makes it visible and returns 1.
        /// </summary>
        [CommandMethod("ESRI_Content")]
        public void ShowContentPalette()
        {
            RunCommand(() =>
            {
                if (ContentPalette != null)
                    ContentPalette.Visible = true;
                else
                    return 0;

                return 1;
            });
        }

        /// <summary>
        /// UsePickSet lets the command see objects selected before it started, which
        /// IdentifyFeature reads through SelectImplied; global mode accepts any selection
        /// containing an entity on an ESRI_ layer.
        /// </summary>
        [CommandMethod("ESRI_IdentifyFeatures", CommandFlags.UsePickSet)]
        public void ESRI_IdentifyFeatures()
        {
            RunCommand(() =>
            {
                return IdentifyFeature(true);
            });
        }

        [CommandMethod("ESRI_ATTRIBUTESTABLE")]
        public void ShowAttributesTable()
        {
            // Shows the attributes table with no preselected feature or sub-layer.
            RunCommand(() =>
            {
                return OpenAttributesTable();
            });
        }

        [CommandMethod("ESRI_FindLocation")]
        public void FindLocation()
        {
            RunCommand(() =>
            {
                // Returns 0 when the palette is missing; otherwise shows it and asks it to display
                // its location control.
                if (ContentPalette == null)
                    return 0;
                ContentPalette.Visible = true;
                ContentPalette?.ShowLocationControl();
                return 1;
            });
        }

        [CommandMethod("ESRI_Snapshot")]
        public void Snapshot()
        {
            RunCommand(() =>
            {
                return Entry_Snapshot();
            });
        }

        [CommandMethod("Esri_ConnectionTest")]
        public void ConnectionTest()
        {
            RunCommand(Entry_ConnectionTest);
        }

        /// <summary>
        /// Reads the profile.gws file under the ROAMABLEROOTPREFIX support profiles folder as UTF-8
        /// text and looks for the palette GUID as a plain substring. When the file is missing, or
        /// the GUID is not in it, the palette is shown and immediately hidden once, so it ends up
        /// hidden either way.
        /// </summary>
        private void EnsurePaletteGuidRecorded()
        {
            string folder = Cad.SysVar["ROAMABLEROOTPREFIX"].ToString();
            string profileFilePath = string.Format("{0}\\Support\\profiles\\profile.gws", folder);
            if (!File.Exists(profileFilePath))
            {
                ContentPalette.Visible = true;
                ContentPalette.Visible = false;
                return;
            }

            using (FileStream fileStream = new FileStream(profileFilePath, FileMode.Open, FileAccess.Read))
            {
                byte[] readInfo = new byte[fileStream.Length];
                fileStream.Read(readInfo, 0, readInfo.Length);
                string txtStr = Encoding.UTF8.GetString(readInfo);
                fileStream.Close();
                fileStream.Dispose();
                if (!txtStr.Contains(PaletteGuid))
                {
                    ContentPalette.Visible = true;
                    ContentPalette.Visible = false;
                }
            }

        }

        /// <summary>
        /// Reacts only to COLORTHEME, compared without regard to case. Clearing the merged list
        /// also removes the three dictionaries that came with the control, leaving exactly the
        /// chosen theme followed by the common style; the cached fields keep the objects, so the
        /// swap can repeat on every later change.
        /// </summary>
        private void CADApplication_SystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            if (!"COLORTHEME".EqualNoCase(e.Name))
                return;

            if (ContentPalette.control.Ctrl.Resources == null)
                return;

            ResourceDictionary resourceDic = ContentPalette.control.Ctrl.Resources;
            resourceDic.MergedDictionaries.Clear();
            if (Convert.ToInt32(Cad.SysVar["COLORTHEME"]) == 0)
                resourceDic.MergedDictionaries.Add(darkTheme);
            else
                resourceDic.MergedDictionaries.Add(lightTheme);

            resourceDic.MergedDictionaries.Add(commonStyle);

        }

        /// <summary>
        /// A path already in the dictionary is ignored, so a second creation event for the same
        /// file neither resets its record nor reloads data. Otherwise the palette is cleared and
        /// DetectArcGISDictionary fills the new record; that method reads from
        /// CadDocument.FullPath, so it relies on the created drawing being the active one at this
        /// point.
        /// </summary>
        private void M_docReactor_OnDocumentCreated(string szFileName)
        {
            if (ArcGISInfoDic.Keys.Contains(szFileName))
                return;

            ArcGISInfoDic.Add(szFileName, new ArcGISInformation());
            m_currentDocName = szFileName;
            ContentPalette?.ClearContentPalette();
            DetectArcGISDictionary();
        }
        /// <summary>
        /// Drawings without a record and re-activation of the current drawing change nothing.
        /// Switching drawings clears the palette and refills it from the activated drawing's stored
        /// map layers and web feature layers.
        /// </summary>
        private void M_docReactor_OnDocumentActivated(string szFileName)
        {
            if (!ArcGISInfoDic.Keys.Contains(szFileName))
            {
                return;
            }
            if (m_currentDocName == szFileName)
                return;

            m_currentDocName = szFileName;
            ContentPalette?.ClearContentPalette();
            ContentPalette?.UpdateWorldImageLayer(ArcGISInfoDic[szFileName].WorldMapLayers);
            ContentPalette?.UpdateWebFeatureLayers(ArcGISInfoDic[szFileName].WebFeatureLayers.Values.ToList());
        }

        /// <summary>
        /// Saves started by any command other than SAVE, QSAVE or SAVEAS write nothing. When the
        /// saved name differs from the current one, the record is moved under the new key first so
        /// the rest of the method, which indexes by szFileName, finds it.
        /// </summary>
        private void M_docReactor_OnDocumentBeginSave(string szFileName)
        {
            string szCmdName = Cad.SysVar["CMDNAMES"].ToString();
            if (szCmdName.CompareNoCase("SAVE") != 0 && szCmdName.CompareNoCase("QSAVE") != 0 && szCmdName.CompareNoCase("SAVEAS") != 0)
            {
                return;
            }

            /////保存时文件名更改
            if (szFileName != m_currentDocName)
            {
                // Moving the key keeps the record and its layers; each tile map's Owner is then
                // set to the new name so later tile drawing refers to the renamed drawing.
                ArcGISInfoDic.RenameKey(m_currentDocName, szFileName);
                m_currentDocName = szFileName;

                ArcGISInfoDic[szFileName].WorldMapLayers.ForEach(jsonMapDetail =>
                {
                        foreach (int vpNum in jsonMapDetail.TileMapDic.Keys)
                        {
                            jsonMapDetail.TileMapDic[vpNum].Owner = szFileName;
                        }
                });
            }
            if (!ArcGISInfoDic.Keys.Contains(szFileName))
                return;
            // A drawing whose record reports no GIS data leaves its named-object dictionary as it
            // was.
            if (!ArcGISInfoDic[szFileName].HaveGISData)
                return;

            JsonMapLayerSettings jsonLayerSetting = new JsonMapLayerSettings();

            //// 存储MapDetails前记录图层顺序
            ArcGISInfoDic[szFileName].WorldMapLayers.ForEach(mapLayer =>
            {
                mapLayer.MapIndex = ArcGISInfoDic[szFileName].WorldMapLayers.IndexOf(mapLayer);
            });

            jsonLayerSetting.MapDetails = ArcGISInfoDic[szFileName].WorldMapLayers;

            // When serialization throws, the empty string is stored; DetectArcGISDictionary treats
            // an empty ESRI_MAPLAYERS value as no layers.
            string jsonStr = "";
            try
            {
                jsonStr = JsonConvert.SerializeObject(jsonLayerSetting);
            }
            catch (Exception)
            {
                ;
            }

            // The extent record holds three values: lower-left point, upper-right point and the
            // coordinate system's Information text. The project area is used when set, otherwise
            // the coordinate system's XY extent, so a coordinate system must be assigned by the
            // time this runs.
            List<object> lstExtent = new List<object>();
            if (ArcGISInfoDic[szFileName].ProjectArea == null)
            {
                lstExtent.Add(ArcGISInfoDic[szFileName].CoordinateSystem.XYExtent.Pt3dLB);
                lstExtent.Add(ArcGISInfoDic[szFileName].CoordinateSystem.XYExtent.Pt3dRT);
            }
            else
            {
                lstExtent.Add(ArcGISInfoDic[szFileName].ProjectArea.Bounding.Pt3dLB);
                lstExtent.Add(ArcGISInfoDic[szFileName].ProjectArea.Bounding.Pt3dRT);

            }
            lstExtent.Add(ArcGISInfoDic[szFileName].CoordinateSystem.Information);

            // All entries are written in one transaction and committed together. Each write uses
            // SetAt under a fixed key, replacing the entry saved last time rather than adding a
            // second one.
            using (Transaction trans = Cad.StartTransaction)
            {
                AddDictionaryData(ArcGISDicKey.ESRI_DOMAINS, null, trans);
                AddDictionaryData(ArcGISDicKey.ESRI_EXTENT, lstExtent, trans);
                AddDictionaryData(ArcGISDicKey.ESRI_EXTENT_VISIBLE, ArcGISInfoDic[szFileName].ExtentVisible, trans);
                AddDictionaryData(ArcGISDicKey.ESRI_PRJ, ArcGISInfoDic[szFileName].CoordinateSystem.Information, trans);
                SaveWebFeatureDictionary(trans, ArcGISInfoDic[szFileName].WebFeatureLayers);
                AddDictionaryData(ArcGISDicKey.ESRI_MAPLAYERS, jsonStr, trans);
                trans.Commit();
            }
        }

        /// <summary>
        /// Drops the closed drawing's record; when no drawing with a record remains, the palette is
        /// hidden.
        /// </summary>
        private void M_docReactor_OnDocumentDestroyed(string szFileName)
        {
            if (!ArcGISInfoDic.Keys.Contains(szFileName))
            {
                return;
            }
            ArcGISInfoDic.Remove(szFileName);
            if (ArcGISInfoDic.Keys.Count == 0)
                ContentPalette.Visible = false;
        }

        /// <summary>
        /// Only the end of VPORTS is handled. The viewport layout may have changed, so tiled
        /// viewports are pushed to the database (any failure is ignored), the project area
        /// rectangle is drawn again, and each map layer gets a TileMap for every viewport number it
        /// does not have yet; existing tile maps are left as they are.
        /// </summary>
        private void M_docReactor_OnCommandEnded(string szParameter)
        {
            if (szParameter.CompareNoCase("VPORTS") == 0)
            {
                try
                {
                    using (Cad.LockDocument)
                    {
                        ///解决打印后关闭DWG文件可能会崩溃的问题
                        Cad.Editor.UpdateTiledViewportsInDatabase();
                    }
                }
                catch (Exception)
                {
                    ;
                }
                if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                {
                    return;
                }

                if (null != (ArcGISInfoDic[CadDocument.FullPath].ProjectArea))
                    SetProjectArea(ArcGISInfoDic[CadDocument.FullPath].ProjectArea.Bounding);

                ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.ForEach(mapLayer =>
                {
                    foreach (int vpNum in CadHelper.GetAllViewportNumber())
                    {
                        if (!mapLayer.TileMapDic.Keys.Contains(vpNum))
                        {
                            // A new tile map starts with an empty bounding box, a fresh upper-case
                            // GUID, the active drawing as owner and the layer's URI and
                            // transparency, and is drawn at once only when its layer is both
                            // visible and dynamic.
                            mapLayer.TileMapDic.Add(vpNum, new TileMap
                            {
                                ViewportNumber = vpNum,
                                Owner = CadDocument.FullPath,
                                CurrentBounding = new BoundingBox(),
                                MapUri = mapLayer.SourceUri,
                                MapGUID = Guid.NewGuid().ToString().ToUpper(),
                                MapTransparency = mapLayer.Transparency
                            });

                            if (mapLayer.Visible && mapLayer.Dynamic)
                                mapLayer.TileMapDic[vpNum]?.DrawTransientImageAsync(false, CadDocument.FullPath);
                        }
                    }
                });
            }
        }
        /// <summary>
        /// The timer is started only if it is not already running and is not restarted by later
        /// changes, so a burst collapses into one tick one second after the first change. For
        /// example, three pans 0.2 s apart trigger one tick about 1 s after the first pan, and that
        /// tick uses the viewport number recorded by the third.
        /// </summary>
        private void M_docReactor_OnViewChanged(string szFileName)
        {
            m_originalVpNum = Ext.CurrentViewportNumber(Cad.Editor);
            if (Cad.SysVar["CMDNAMES"].ToString().CompareNoCase("VPORTS") == 0)
                IsViewportsCommand = true;
            if (!m_Timer.IsEnabled)
            {
                m_Timer.IsEnabled = true;
                m_Timer.Stop();
                m_Timer.Start();
            }
        }
        /// <summary>
        /// Static because IsRegisterDBObjectModifiedEvent attaches it from static code. Only layer
        /// table records of a tracked drawing matter. Palette nodes are matched by substring, so
        /// any layer whose name contains a root node's name updates that root.
        /// </summary>
        private static void M_docReactor_OnDBObjectModified(object sender, ObjectEventArgs e)
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
            {
                return;
            }

            if (!(e.DBObject is LayerTableRecord))
                return;

            string layerName = (e.DBObject as LayerTableRecord).Name;
            bool isLocked = (e.DBObject as LayerTableRecord).IsLocked;

            foreach (Node webFeatureRootNode in Node.GetPaletteWebFeatureNodes())
            {
                bool bFeatureNodeIsLock;
                // The first child whose name the layer name contains takes the layer's lock state.
                // The root then counts as locked only if every child is locked, e.g. children
                // locked and unlocked give an unlocked root; a root with no children simply takes
                // the layer's state.
                if (layerName.Contains(webFeatureRootNode.NodeName))
                {
                    bFeatureNodeIsLock = true;
                    foreach (Node childNode in webFeatureRootNode.Nodes)
                    {
                        if (layerName.Contains(childNode.NodeName))
                        {
                            childNode.IsLocked = isLocked;
                            break;
                        }
                    }
                    webFeatureRootNode.Nodes.ForEach(childNode =>
                    {
                        if (!childNode.IsLocked)
                            bFeatureNodeIsLock = false;
                    });

                    if (webFeatureRootNode.Nodes.Count == 0)
                        bFeatureNodeIsLock = isLocked;

                    webFeatureRootNode.IsLocked = bFeatureNodeIsLock;
                }
            }

        }

        /// <summary>
        /// C# event subscription does not deduplicate, so passing true while the handler is already
        /// attached makes it run twice per change; true and false calls are meant to alternate.
        /// </summary>
        public static void IsRegisterDBObjectModifiedEvent(bool bIsRegister)
        {
            if (bIsRegister)
                m_docReactor.OnDBObjectModified += M_docReactor_OnDBObjectModified;
            else
                m_docReactor.OnDBObjectModified -= M_docReactor_OnDBObjectModified;

        }
        /// <summary>
        /// Stops at once when the active drawing has no record. Otherwise viewports are pushed to
        /// the database, then either tile maps are added for viewports created by VPORTS (clearing
        /// the flag) or only the remembered viewport is redrawn for visible dynamic layers. Any
        /// exception ends the tick quietly, and the finally block stops the timer in every case so
        /// the next view change can start it again.
        /// </summary>
        private void M_Timer_Tick(object sender, EventArgs e)
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
            {
                m_Timer.Stop();
                m_Timer.IsEnabled = false;
                return;
            }

            try
            {
                using (Cad.LockDocument)
                {
                    ///解决打印后关闭DWG文件可能会崩溃的问题
                    Cad.Editor.UpdateTiledViewportsInDatabase();
                }

                if (IsViewportsCommand)
                {
                    ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.ForEach(mapLayer =>
                    {
                        foreach (int vpNum in CadHelper.GetAllViewportNumber())
                        {
                            if (!mapLayer.TileMapDic.Keys.Contains(vpNum))
                            {
                                mapLayer.TileMapDic.Add(vpNum, new TileMap
                                {
                                    ViewportNumber = vpNum,
                                    Owner = CadDocument.FullPath,
                                    CurrentBounding = new BoundingBox(),
                                    MapUri = mapLayer.SourceUri,
                                    MapGUID = Guid.NewGuid().ToString().ToUpper(),
                                    MapTransparency = mapLayer.Transparency
                                });

                                if (mapLayer.Visible && mapLayer.Dynamic)
                                    mapLayer.TileMapDic[vpNum]?.DrawTransientImageAsync(false, CadDocument.FullPath);
                            }
                        }
                    });
                    IsViewportsCommand = false;
                }
                else
                {
                    ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.ForEach(mapLayer =>
                    {
                        // The Contains test skips layers that have no tile map for the remembered
                        // viewport instead of letting the indexer throw.
                        if (mapLayer.Visible && mapLayer.Dynamic && mapLayer.TileMapDic.Keys.Contains(m_originalVpNum))
                            mapLayer.TileMapDic[m_originalVpNum]?.DrawTransientImageAsync(false, CadDocument.FullPath);
                    });
                }
            }
            catch
            {
                return;
            }
            finally
            {
                m_Timer.Stop();
                m_Timer.IsEnabled = false;
            }
        }

        /// <summary>
        /// Reads the sections in a fixed order: projection, extent, extent visibility, document
        /// features, map layers, web feature layers. The first section that throws returns its
        /// error code at once: later sections are not read, the transaction is disposed without a
        /// commit, and values already stored in the record by earlier sections stay.
        /// </summary>
        private DictionaryErrorCode DetectArcGISDictionary()
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                return DictionaryErrorCode.NoDocumentNameExists;

            using (Transaction trans = Cad.StartTransaction)
            {
                ObjectId objId;
                if (CadHelper.GetDictionaryContentByName(trans, ArcGISDicKey.ESRI_PRJ.GetDescription(), out objId))
                {
                    try
                    {
                        Xrecord xRec = trans.GetObject(objId, OpenMode.ForRead) as Xrecord;
                        if (xRec != null)
                        {
                            // The first value of the projection record is the Information text
                            // written at save time; it must equal a CoordinateList entry exactly,
                            // and with no match FirstOrDefault gives null, leaving the drawing
                            // without a coordinate system.
                            string szPRJInfo = xRec.Data.AsArray()[0].Value.ToString();

                            if (!string.IsNullOrEmpty(szPRJInfo))
                            {
                                XmlCoordinateSystem coordinateSystem = CoordinateList.Where(crdn => { return crdn.Information == szPRJInfo; }).FirstOrDefault();
                                ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem = coordinateSystem;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return DictionaryErrorCode.InitPRJError;
                    }
                }

                ////ESRI_EXTENT
                if (CadHelper.GetDictionaryContentByName(trans, ArcGISDicKey.ESRI_EXTENT.GetDescription(), out objId))
                {
                    try
                    {
                        Xrecord xRec = trans.GetObject(objId, OpenMode.ForRead) as Xrecord;
                        if (xRec != null)
                        {
                            // The first two values are the points stored with group code 10 by
                            // AddDictionaryData; the third value, the Information text, is not
                            // read here. SetProjectArea both draws the rectangle and stores it in
                            // the record.
                            List<TypedValue> lstValue = xRec.Data.AsArray().ToList();
                            if (lstValue.Count != 0)
                            {
                                Point3d ptLB = (Point3d)lstValue[0].Value;
                                Point3d ptRT = (Point3d)lstValue[1].Value;
                                SetProjectArea(new BoundingBox
                                {
                                    XMin = ptLB.X,
                                    YMin = ptLB.Y,
                                    XMax = ptRT.X,
                                    YMax = ptRT.Y
                                });
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return DictionaryErrorCode.InitExtentError;
                    }
                }

                ////ESRI_EXTENT_VISIBLE
                if (CadHelper.GetDictionaryContentByName(trans, ArcGISDicKey.ESRI_EXTENT_VISIBLE.GetDescription(), out objId))
                {
                    try
                    {
                        Xrecord xRec = trans.GetObject(objId, OpenMode.ForRead) as Xrecord;
                        if (xRec != null)
                        {
                            // The flag was saved with group code 290; Convert.ToInt16 turns true
                            // into 1 and false into 0, so only a stored true gives a visible
                            // extent.
                            int iVisible = Convert.ToInt16(xRec.Data.AsArray()[0].Value);
                            ArcGISInfoDic[CadDocument.FullPath].ExtentVisible = iVisible == 1;
                        }
                    }
                    catch (Exception)
                    {
                        return DictionaryErrorCode.InitExtentVisibleError;
                    }
                }

                ////ESRI_FEATURES
                if (CadHelper.GetDictionaryContentByName(trans, ArcGISDicKey.ESRI_FEATURES.GetDescription(), out objId))
                {
                    try
                    {
                        // Each child dictionary is flattened by ProcessFeatureContent into a
                        // name-to-value map, and every public property of
                        // DocumentFeatureInformation whose name appears there is set from it; bool
                        // properties take Convert.ToInt16(value) == 1. A key already present in
                        // DocumentFeatureLayers makes Add throw, which ends the whole method with
                        // InitDocumentFeatureLayerError.
                        DBDictionary featuresDic = trans.GetObject(objId, OpenMode.ForRead) as DBDictionary;
                        foreach (DBDictionaryEntry dicEntry in featuresDic)
                        {
                            DocumentFeatureInformation docFeatureInfo = new DocumentFeatureInformation();
                            Dictionary<string, object> contentDic = new Dictionary<string, object>();
                            ProcessFeatureContent(trans, dicEntry.Value, ref contentDic);
                            foreach (PropertyInfo propty in docFeatureInfo.GetType().GetProperties())
                            {
                                if (contentDic.Keys.Contains(propty.Name))
                                {
                                    if (propty.PropertyType == typeof(bool))
                                        propty.SetValue(docFeatureInfo, Convert.ToInt16(contentDic[propty.Name]) == 1);
                                    else
                                        propty.SetValue(docFeatureInfo, contentDic[propty.Name], null);
                                }
                            }
                            docFeatureInfo.DocFeatureName = dicEntry.Key;
                            ArcGISInfoDic[CadDocument.FullPath].DocumentFeatureLayers.Add(dicEntry.Key, docFeatureInfo);
                        }
                        ContentPalette?.UpdateDocumentFeatureLayers(ArcGISInfoDic[CadDocument.FullPath].DocumentFeatureLayers.Values.ToList());
                    }
                    catch (Exception)
                    {
                        return DictionaryErrorCode.InitDocumentFeatureLayerError;
                    }
                }

                ////ESRI_MAPLAYERS
                if (CadHelper.GetDictionaryContentByName(trans, ArcGISDicKey.ESRI_MAPLAYERS.GetDescription(), out objId))
                {
                    try
                    {
                        // Viewports are pushed to the database before the viewport numbers are
                        // enumerated below; a failure here is ignored and loading goes on.
                        using (Cad.LockDocument)
                        {
                            try
                            {
                                Cad.Editor.UpdateTiledViewportsInDatabase();
                            }
                            catch (Exception)
                            {
                                ;
                            }
                        }

                        string szMapLayers = (trans.GetObject(objId, OpenMode.ForRead) as Xrecord).Data.AsArray()[0].Value.ToString();
                        if (!string.IsNullOrEmpty(szMapLayers))
                        {
                            JsonMapLayerSettings mapLayerSetting = JsonConvert.DeserializeObject<JsonMapLayerSettings>(szMapLayers);
                            // For a saved layer without a full extent, the service's JSON
                            // description is requested again. An invalid URI or an empty reply
                            // body returns from this lambda, so that layer is skipped entirely and
                            // never added to the record; a non-OK status only leaves the extent
                            // unset and the layer is still added.
                            mapLayerSetting.MapDetails.ForEach(map =>
                            {
                                if (map.FullExtent == null)
                                {
                                    string url = string.Format("{0}?f=json", map.SourceUri);
                                    NetHelper.HttpRequestParameters httpParas = new NetHelper.HttpRequestParameters(null, NetHelper.HttpRequestMethod.GET);
                                    try
                                    {
                                        httpParas.Uri = new Uri(url);
                                    }
                                    catch (Exception)
                                    {
                                        return;
                                    }
                                    NetHelper.WebRequestInvoke(httpParas, out NetHelper.HttpResponseResult httpResult);
                                    if (httpResult.StatusCode == HttpStatusCode.OK)
                                    {
                                        if (string.IsNullOrEmpty(httpResult.Body))
                                            return;

                                        MapLayerInfo mapLayerInfo = JsonConvert.DeserializeObject<MapLayerInfo>(httpResult.Body);
                                        map.FullExtent = mapLayerInfo.FullExtent;
                                        // Identify support is set only when the capabilities text
                                        // contains the exact substring "Query,Data", e.g.
                                        // "Map,Query,Data" gives true while "Data,Query" gives
                                        // false.
                                        map.IsSupportIdentify = mapLayerInfo.Capabilities.Contains("Query,Data");
                                    }
                                }

                                // Tile maps are rebuilt from the current viewport list. A tile is
                                // drawn here only for visible dynamic layers whose saved MapIndex
                                // is not 0; the first layer in the record is drawn afterwards
                                // through RedrawTopMapLayer.
                                map.TileMapDic = new Dictionary<int, TileMap>();
                                foreach (int vpNum in CadHelper.GetAllViewportNumber())
                                {
                                    map.TileMapDic.Add(vpNum, new TileMap
                                    {
                                        ViewportNumber = vpNum,
                                        Owner = CadDocument.FullPath,
                                        CurrentBounding = new BoundingBox(),
                                        MapUri = map.SourceUri,
                                        MapGUID = Guid.NewGuid().ToString().ToUpper(),
                                        MapTransparency = map.Transparency
                                    });

                                    if (map.Visible && map.Dynamic && map.TileMapDic.Keys.Contains(vpNum) && map.MapIndex != 0)
                                        map.TileMapDic[vpNum]?.DrawTransientImageAsync(false, CadDocument.FullPath);
                                }
                                ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.Add(map);
                            });

                            if (ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.Count > 0)
                                RedrawTopMapLayer(ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers[0]);
                            // The palette receives the deserialized list, which still includes
                            // layers the lambda above skipped.
                            ContentPalette?.UpdateWorldImageLayer(mapLayerSetting.MapDetails);
                        }
                    }
                    catch (Exception)
                    {
                        return DictionaryErrorCode.InitMapImageryLayerError;
                    }
                }

                ////ESRI_WEBFEATURELAYERS
                if (CadHelper.GetDictionaryContentByName(trans, ArcGISDicKey.ESRI_WEBFEATURELAYERS.GetDescription(), out objId))
                {
                    try
                    {
                        // Each saved layer is flattened and copied onto WebFeatureLayerInfo
                        // properties by name, with special handling for the subtype dictionary,
                        // the id pairs and the modified ids; any other bool property is read as
                        // Convert.ToInt16(value) == 1.
                        DBDictionary webFeaturesDic = trans.GetObject(objId, OpenMode.ForRead) as DBDictionary;
                        foreach (DBDictionaryEntry dicEntry in webFeaturesDic)
                        {
                            WebFeatureLayerInfo wflInfo = new WebFeatureLayerInfo();
                            Dictionary<string, object> contentDic = new Dictionary<string, object>();
                            ProcessFeatureContent(trans, dicEntry.Value, ref contentDic);
                            foreach (PropertyInfo propty in wflInfo.GetType().GetProperties())
                            {
                                if (!contentDic.Keys.Contains(propty.Name))
                                    continue;

                                if (propty.Name == "ESRI_Subtypes")
                                {
                                    // Each subtype entry is itself a name-to-value map whose keys
                                    // are copied onto a new SubLayerInfo by property name, then
                                    // stored under the subtype's key.
                                    Dictionary<string, object> subLayerDic = contentDic[propty.Name] as Dictionary<string, object>;
                                    subLayerDic.Keys.ToList().ForEach(subLayer =>
                                    {
                                        WebFeatureLayerInfo.SubLayerInfo subLayerInfo = new WebFeatureLayerInfo.SubLayerInfo();
                                        PropertyInfo[] subLayerPInfo = subLayerInfo.GetType().GetProperties();
                                        Dictionary<string, object> subLayerContent = subLayerDic[subLayer] as Dictionary<string, object>;
                                        foreach (PropertyInfo subPropty in subLayerPInfo)
                                        {
                                            if (subLayerContent.Keys.Contains(subPropty.Name))
                                                subPropty.SetValue(subLayerInfo, subLayerContent[subPropty.Name], null);
                                        }
                                        wflInfo.ESRI_Subtypes.Add(subLayer, subLayerInfo);
                                    });
                                }
                                else if (propty.Name == "OriginalIDs")
                                {
                                    // The saved record alternates an object id and a feature id,
                                    // so the flat list is regrouped in pairs, e.g. [idA, 7, idB,
                                    // 8] becomes {idA, 7} and {idB, 8}.
                                    List<object> idList = contentDic[propty.Name] as List<object>;
                                    for (int i = 0; i < idList.Count; i += 2)
                                    {
                                        wflInfo.OriginalIDs.Add(new object[] { idList[i], idList[i + 1] });
                                    }
                                }
                                else if (propty.Name == "ModifiedIDs")
                                {
                                    // A null or list value is assigned directly, a string value
                                    // resets the property to null, and a value of any other type
                                    // leaves the property as constructed.
                                    if (contentDic[propty.Name] == null || contentDic[propty.Name].GetType() == typeof(List<object>))
                                        propty.SetValue(wflInfo, contentDic[propty.Name], null);
                                    else if (contentDic[propty.Name].GetType() == typeof(string))
                                        propty.SetValue(wflInfo, null, null);
                                }
                                else if (propty.PropertyType == typeof(bool))
                                {
                                    propty.SetValue(wflInfo, Convert.ToInt16(contentDic[propty.Name]) == 1);
                                }
                                else
                                {
                                    propty.SetValue(wflInfo, contentDic[propty.Name], null);
                                }
                            }
                            ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Add(dicEntry.Key, wflInfo);
                        }
                        ContentPalette?.UpdateWebFeatureLayers(ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Values.ToList());
                    }
                    catch (Exception)
                    {
                        return DictionaryErrorCode.InitWebFeatureLayerError;
                    }
                }
                trans.Commit();
            }
            return DictionaryErrorCode.None;
        }

        /// <summary>
        /// Walks a database dictionary recursively into plain objects: a sub-dictionary becomes a
        /// nested map, an Xrecord with one value becomes that value, one with several values
        /// becomes a list in order, and an Xrecord with no data becomes null. Each entry has its
        /// own try block, so an entry that fails is left out while the others still load; objects
        /// of other kinds are skipped.
        /// </summary>
        private void ProcessFeatureContent(Transaction trans, ObjectId objId, ref Dictionary<string, object> childDic)
        {
            DBDictionary featureDic = trans.GetObject(objId, OpenMode.ForRead) as DBDictionary;
            foreach (DBDictionaryEntry dicEntry in featureDic)
            {
                try
                {
                    DBObject dbObj = trans.GetObject(dicEntry.Value, OpenMode.ForRead);
                    if (dbObj is DBDictionary)
                    {
                        Dictionary<string, object> subDic = new Dictionary<string, object>();
                        ProcessFeatureContent(trans, dicEntry.Value, ref subDic);
                        childDic.Add(dicEntry.Key, subDic);
                    }
                    else if (dbObj is Xrecord)
                    {
                        Xrecord xRec = dbObj as Xrecord;
                        List<object> objValueList = new List<object>();
                        if (xRec.Data != null && xRec.Data.AsArray().Count() > 0)
                        {
                            if (xRec.Data.AsArray().Count() == 1)
                            {
                                childDic.Add(dicEntry.Key, xRec.Data.AsArray()[0].Value);
                            }
                            else
                            {
                                xRec.Data.AsArray().ToList().ForEach(tValue =>
                                {
                                    objValueList.Add(tValue.Value);
                                });
                                childDic.Add(dicEntry.Key, objValueList);
                            }
                        }
                        else
                        {
                            childDic.Add(dicEntry.Key, null);
                        }
                    }
                }
                catch (Exception)
                {
                    ;
                }
            }
        }

        /// <summary>
        /// Only prints that the function is unavailable, yet still returns 1.
        /// </summary>
        public static int Entry_ImportSchema()
        {
            CadConsole.WriteLine(L("This function is unavailable!") + "\n");
            return 1;
        }

        /// <summary>
        /// Refused when either coordinate list is empty, when the active drawing has no record, or
        /// when it already holds web feature layers, so the coordinate system cannot change once
        /// features were imported. On OK the chosen system is stored and the project area is reset
        /// to its XY extent.
        /// </summary>
        public static int Entry_SelectCoordinateSystem()
        {
            if (ProjectedCoordinate.Count == 0 || GeographicCoordinate.Count == 0)
            {
                CadConsole.WriteLine(L("Initialize coordinate system failed!") + "\n");
                return 0;
            }
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath) || ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Count != 0)
            {
                CadConsole.WriteLine(L("Unable to set coordinate system!") + "\n");
                return 0;
            }

            CoordinateSystemSelector coordinateSelector = new CoordinateSystemSelector
            {
                ShowInTaskbar = false
            };
            // Setting the owner to the host's main window handle keeps the dialog in front of the
            // CAD window; the other dialogs in this class repeat the pattern.
            new WindowInteropHelper(coordinateSelector).Owner = Gssoft.Gscad.ApplicationServices.Core.Application.MainWindow.Handle;
            // ShowDialog returns a nullable bool; GetValueOrDefault turns a null result into
            // false, which counts as cancel.
            if (coordinateSelector.ShowDialog().GetValueOrDefault() == false)
                return 0;

            ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem = coordinateSelector.CrdnSystem;
            SetProjectArea(coordinateSelector.CrdnSystem.XYExtent);
            CadConsole.WriteLine(string.Format(L("Set coordinate system to {0} successed!") + "\n", coordinateSelector.CrdnSystem.CoordinateSystemName));
            return 1;
        }

        public static int Entry_CoordinateList()
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                return 0;

            if (ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem == null)
            {
                CadConsole.WriteLine(L("No coordinate system assigned!") + "\n");
                return 0;
            }
            // Shows the Information text of the assigned coordinate system in a message box.
            MessageBox.Show(ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem.Information, L("Current Coordinate System"), MessageBoxButton.OK, MessageBoxImage.Information);
            return 1;
        }

        /// <summary>
        /// Writes a copy of the current GIS data, re-queried in another coordinate system, into a
        /// separate drawing. A drawing never saved (DWGTITLED 0) or one without a coordinate system
        /// is refused. The target file is created empty when missing, read into a side database,
        /// filled in one transaction and saved back to the same path.
        /// </summary>
        public static int Entry_CoordinateTransform()
        {
            if ((short)Cad.SysVar["DWGTITLED"] == 0)
            {
                CadConsole.WriteLine(L("Please save the DWG file first.") + "\n");
                return 0;
            }
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath) || ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem == null)
            {
                CadConsole.WriteLine(L("No coordinate system assigned!") + "\n");
                return 0;
            }

            XmlCoordinateSystem crdnSystem = ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem;
            ArcGIS.Forms.CoordinateTransform crdnTransform = new ArcGIS.Forms.CoordinateTransform(crdnSystem.CoordinateSystemName)
            {
                ShowInTaskbar = false
            };
            new WindowInteropHelper(crdnTransform).Owner = Gssoft.Gscad.ApplicationServices.Core.Application.MainWindow.Handle;
            if (crdnTransform.ShowDialog().GetValueOrDefault() == false)
                return 0;

            crdnTransform.FileSavePath.EnsurePathExist(true);
            if (!File.Exists(crdnTransform.FileSavePath))
            {
                using (Database newDb = new Database(true, false))
                {
                    // The empty database is saved first so that the ReadDwgFile call below always
                    // has a file to open.
                    newDb.SaveAs(crdnTransform.FileSavePath, DwgVersion.AC1032);
                }
            }

            using (Database db = new Database(false, false))
            {
                db.ReadDwgFile(crdnTransform.FileSavePath, FileOpenMode.OpenForReadAndAllShare, false, null);
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    Dictionary<string, WebFeatureLayerInfo> webFeatureList = new Dictionary<string, WebFeatureLayerInfo>();
                    ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Values.ToList().ForEach(webFeature =>
                    {
                        // ConnectionURL is stored as the service URI plus "/0", so dropping the
                        // last two characters gives the URI back, e.g. ".../FeatureServer/0"
                        // becomes ".../FeatureServer". With a side database the import requests no
                        // token, queries with an empty geometry, touches neither the record nor
                        // the palette, and collects layers into webFeatureList.
                        AddWebFeatureLayer(webFeature.ConnectionURL.Remove(webFeature.ConnectionURL.Length - 2), trans, ref webFeatureList, false, db, crdnTransform.OutputCrdn);
                    });

                    JsonMapLayerSettings jsonLayerSetting = new JsonMapLayerSettings();
                    // Map layers are copied unchanged, with the MapIndex values they had at the
                    // last save.
                    jsonLayerSetting.MapDetails = ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers;

                    string jsonStr = "";
                    try
                    {
                        jsonStr = JsonConvert.SerializeObject(jsonLayerSetting);
                    }
                    catch (Exception)
                    {
                        ;
                    }

                    // The extent written here is the output system's full XY extent, not the
                    // current project area.
                    List<object> lstExtent = new List<object>();
                    lstExtent.Add(crdnTransform.OutputCrdn.XYExtent.Pt3dLB);
                    lstExtent.Add(crdnTransform.OutputCrdn.XYExtent.Pt3dRT);
                    lstExtent.Add(crdnTransform.OutputCrdn.Information);

                    AddDictionaryData(ArcGISDicKey.ESRI_DOMAINS, null, trans, db);
                    AddDictionaryData(ArcGISDicKey.ESRI_EXTENT, lstExtent, trans, db);
                    AddDictionaryData(ArcGISDicKey.ESRI_EXTENT_VISIBLE, ArcGISInfoDic[CadDocument.FullPath].ExtentVisible, trans, db);
                    AddDictionaryData(ArcGISDicKey.ESRI_PRJ, crdnTransform.OutputCrdn.Information, trans, db);
                    SaveWebFeatureDictionary(trans, webFeatureList, db);
                    AddDictionaryData(ArcGISDicKey.ESRI_MAPLAYERS, jsonStr, trans, db);
                    trans.Commit();
                }
                db.SaveAs(crdnTransform.FileSavePath, DwgVersion.AC1032);
            }
            CadConsole.WriteLine(L("Transform successed!") + "\n");
            return 1;
        }

        /// <summary>
        /// Refused when no coordinate system is assigned or when web feature layers exist. The
        /// success message is printed before the field is cleared because it reads the system's
        /// name from the record.
        /// </summary>
        public static int Entry_RemoveCoordinate()
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                return 0;

            if (ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem == null || ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Count != 0)
            {
                CadConsole.WriteLine(L("Unable to remove coordinate system!") + "\n");
                return 0;
            }
            CadConsole.WriteLine(string.Format(L("Remove {0} coordinate system successed!") + "\n", ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem.CoordinateSystemName));
            ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem = null;
            return 1;
        }

        public static int Entry_SelectMapImage()
        {
            MapImageSelector mapSelector = new MapImageSelector
            {
                ShowInTaskbar = false
            };
            new WindowInteropHelper(mapSelector).Owner = Gssoft.Gscad.ApplicationServices.Core.Application.MainWindow.Handle;
            if (mapSelector.ShowDialog().GetValueOrDefault() == false)
                return 0;

            // The dialog supplies both the service URI and the informational URL handed to
            // AddMapLayer.
            AddMapLayer(mapSelector.MapUri, mapSelector.AboutMapUrl);
            return 1;
        }

        /// <summary>
        /// Needs a coordinate system. Viewports are pushed to the database first (failures ignored)
        /// so the bounding box read for the current viewport number reflects the present view; when
        /// that lookup fails the command returns 0 without changing the area.
        /// </summary>
        public static int Entry_SetProjectAreaFromView()
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                return 0;

            if (ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem == null)
            {
                CadConsole.WriteLine(L("Please set a coordinate system before generate project area.") + "\n");
                return 0;
            }
            try
            {
                using (Cad.LockDocument)
                {
                    Cad.Editor.UpdateTiledViewportsInDatabase();
                }
            }
            catch (Exception)
            {
                ;
            }
            if (!CadHelper.GetBoundingByViewportNumber(Ext.CurrentViewportNumber(Cad.Editor), out BoundingBox viewBounding))
                return 0;

            SetProjectArea(viewBounding);
            return 1;
        }

        /// <summary>
        /// Requires a project area to exist already. The rectangle jig is dragged twice, with
        /// SetCount(1) in between, and cancelling either drag returns 0.
        /// </summary>
        public static int Entry_SetProjectAreaFromArea()
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                return 0;

            if (ArcGISInfoDic[CadDocument.FullPath].ProjectArea == null)
            {
                CadConsole.WriteLine(L("Please set a coordinate system before generate project area.") + "\n");
                return 0;
            }

            JigHelper.RectangleJig jig = new JigHelper.RectangleJig();
            if (Cad.Editor.Drag(jig).Status != PromptStatus.OK)
                return 0;
            jig.SetCount(1);
            if (Cad.Editor.Drag(jig).Status != PromptStatus.OK)
                return 0;

            Polyline polyline = jig.Entity as Polyline;
            // The box spans the minimum and maximum of the four corners, whatever direction the
            // rectangle was drawn, e.g. corners (5,2), (1,2), (1,8), (5,8) give XMin 1, YMin 2,
            // XMax 5, YMax 8. The jig polyline is disposed, never added to the drawing.
            double[] x = { polyline.GetPoint2dAt(0).X, polyline.GetPoint2dAt(1).X, polyline.GetPoint2dAt(2).X, polyline.GetPoint2dAt(3).X };
            double[] y = { polyline.GetPoint2dAt(0).Y, polyline.GetPoint2dAt(1).Y, polyline.GetPoint2dAt(2).Y, polyline.GetPoint2dAt(3).Y };
            BoundingBox boundingBox = new BoundingBox();
            boundingBox.XMin = x.Min();
            boundingBox.YMin = y.Min();
            boundingBox.XMax = x.Max();
            boundingBox.YMax = y.Max();
            polyline.Dispose();
            jig.Entity.Dispose();

            SetProjectArea(boundingBox);
            return 1;
        }

        public static int Entry_ZoomToProjectArea()
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath) || ArcGISInfoDic[CadDocument.FullPath].ProjectArea == null)
            {
                CadConsole.WriteLine(L("No project area assigned.") + "\n");
                return 0;
            }
            CadHelper.ZoomToView(ArcGISInfoDic[CadDocument.FullPath].ProjectArea.Bounding);
            return 1;
        }

        /// <summary>
        /// A map layer is added through AddMapLayer. A web feature layer is imported inside a fresh
        /// transaction committed here; for the current drawing the import stores layers in the
        /// record, so the local dictionary passed in stays empty.
        /// </summary>
        public static int Entry_AddDataByUrl()
        {
            ArcGIS.Forms.AddDataByUrl addDataForm = new ArcGIS.Forms.AddDataByUrl
            {
                ShowInTaskbar = false
            };
            new WindowInteropHelper(addDataForm).Owner = Gssoft.Gscad.ApplicationServices.Core.Application.MainWindow.Handle;
            if (addDataForm.ShowDialog().GetValueOrDefault() == false)
                return 0;

            if (addDataForm.IsAddMapLayer)
            {
                AddMapLayer(addDataForm.Url);
            }
            else
            {
                using (Transaction trans = Cad.StartTransaction)
                {
                    Dictionary<string, WebFeatureLayerInfo> webFeatureLayers = new Dictionary<string, WebFeatureLayerInfo>();
                    AddWebFeatureLayer(addDataForm.Url, trans, ref webFeatureLayers);
                    trans.Commit();
                }
            }
            return 1;
        }

        /// <summary>
        /// Needs a saved drawing with a record. After the rectangle is picked, the whole desktop is
        /// captured, cut to the rectangle, saved as JPEG beside the drawing and inserted as a
        /// raster image at the rectangle's lower-left corner.
        /// </summary>
        public static int Entry_Snapshot()
        {
            if ((short)Cad.SysVar["DWGTITLED"] == 0)
            {
                CadConsole.WriteLine(L("Please save the DWG file first.") + "\n");
                return 0;
            }
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                return 0;

            JigHelper.RectangleJig jig = new JigHelper.RectangleJig();
            if (Cad.Editor.Drag(jig).Status != PromptStatus.OK)
                return 0;
            jig.SetCount(1);
            if (Cad.Editor.Drag(jig).Status != PromptStatus.OK)
                return 0;

            Polyline polyline = jig.Entity as Polyline;
            double[] x = { polyline.GetPoint2dAt(0).X, polyline.GetPoint2dAt(1).X, polyline.GetPoint2dAt(2).X, polyline.GetPoint2dAt(3).X };
            double[] y = { polyline.GetPoint2dAt(0).Y, polyline.GetPoint2dAt(1).Y, polyline.GetPoint2dAt(2).Y, polyline.GetPoint2dAt(3).Y };
            BoundingBox boundingBox = new BoundingBox
            {
                XMin = x.Min(),
                YMin = y.Min(),
                XMax = x.Max(),
                YMax = y.Max()
            };
            polyline.Dispose();
            jig.Entity.Dispose();

            System.Drawing.Bitmap cutBitmap = null;
            // A GUID in the file name keeps repeated snapshots of the same drawing from
            // overwriting each other.
            string szImagePath = string.Format("{0}\\{1}_{2}.jpg", CadDocument.DocumentPath, CadDocument.DocumentNameWithoutExtension, Guid.NewGuid().ToString());

            //截取屏幕
            IntPtr hDesktop = CommonHelper.GetDesktopWindow();
            CommonHelper.RECT desktopRect = default(CommonHelper.RECT);
            CommonHelper.GetClientRect(hDesktop, out desktopRect);
            IntPtr hdcSrc = CommonHelper.GetWindowDC(hDesktop);
            // The memory bitmap is sized from the desktop's client rectangle and BitBlt with
            // SRCCOPY copies the screen pixels into it.
            IntPtr hBitmap = CommonHelper.CreateCompatibleBitmap(hdcSrc, desktopRect.right, desktopRect.bottom);
            IntPtr hdcDest = CommonHelper.CreateCompatibleDC(hdcSrc);
            CommonHelper.SelectObject(hdcDest, hBitmap);
            CommonHelper.BitBlt(hdcDest, desktopRect.left, desktopRect.top, desktopRect.right, desktopRect.bottom, hdcSrc, 0, 0, CommonHelper.SRCCOPY);
            // Image.FromHbitmap produces a managed bitmap separate from the GDI handle, which is
            // why the device contexts and the GDI bitmap can be released right afterwards.
            System.Drawing.Bitmap screenBitmap = System.Drawing.Image.FromHbitmap(hBitmap);
            CommonHelper.ReleaseDC(hDesktop, hdcSrc);
            CommonHelper.DeleteDC(hdcDest);
            CommonHelper.DeleteObject(hBitmap);

            CommonHelper.CutPicture(screenBitmap, boundingBox, out cutBitmap);
            screenBitmap.Dispose();
            cutBitmap.Save(szImagePath, ImageFormat.Jpeg);
            cutBitmap.Dispose();

            // Convert.ToInt32 rounds half to even, so a width of 12.5 becomes 12 and 13.5 becomes
            // 14.
            if (!CadHelper.InsertRasterImage(szImagePath, boundingBox.Pt3dLB, Convert.ToInt32(boundingBox.Width), Convert.ToInt32(boundingBox.Height)))
            {
                CadConsole.WriteLine(L("Insert raster image failed!") + "\n");
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Sends the same export-image request to three public basemap services, timing the reply
        /// and the image download separately, and prints a per-test report and averages. Any
        /// exception ends the whole test with "Test failed!" and returns 0.
        /// </summary>
        public static int Entry_ConnectionTest()
        {
            try
            {
                string szTestResult = "";
                // Starts at the number of tests and loses one per failure. Averages divide the
                // summed times by it, and failed tests add nothing to the sums, e.g. two successes
                // taking 0.4 s and 0.6 s average 0.5 s. With no success the averages stay 0,
                // avoiding a division by zero.
                int iSuccessCount = 3;
                double dTotalResponseTime = 0d;
                double dTotalDownloadTime = 0d;
                List<string> lstMapUrl = new List<string>
                {
                    NetHelper.OnlineUrl("https://services.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer"),
                    NetHelper.OnlineUrl("https://services.arcgisonline.com/ArcGIS/rest/services/World_Street_Map/MapServer"),
                    NetHelper.OnlineUrl("https://services.arcgisonline.com/ArcGIS/rest/services/World_Topo_Map/MapServer")
                };

                ImageProperty imageProperty = new ImageProperty();
                BoundingBox testBounding = new BoundingBox(-9.87471249966964e+06, -1.91811471990569e+06, 1.3955810822317e+07, 8.8503729314615e+06);
                // Invariant formatting keeps the decimal separator a period whatever the user's
                // locale.
                imageProperty.BBox = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", testBounding.XMin, testBounding.YMin, testBounding.XMax, testBounding.YMax);
                // Box and image both use the WKID 3857 entry of the projected list, so the image
                // is requested in the same reference as the box.
                imageProperty.BBoxSR = CoordinateHelper.GetJsonCoordinate(ProjectedCoordinate.Find(coord => { return coord.WKID == 3857; }), false);
                imageProperty.Size = "2556,1155";
                imageProperty.ImageSR = imageProperty.BBoxSR;
                imageProperty.Format = ImageProperty.ImageType.PNG32.ToString();
                imageProperty.Transparent = true;

                // Test indexes are zero-based inside the loop and printed one-based.
                string BuildTestReport(int iTestIndex, object responseTime, object downloadTime, string szStatus)
                {
                    string szReport = string.Format("\n" + L("Test") + "\n", iTestIndex + 1);
                    szReport += string.Format($"{L("Url:")}\n{L("Coordinate:")}3857\n{L("Boundary:")}(-6685764.65286756, -6323509.55815961, 18635536.5770262, 4444978.09320758)\n{L("Image Resolution:")}\n{L("Response Time:")}\n{L("Download Time:")}\n{L("Test Status:")}\n",
                        lstMapUrl[iTestIndex], imageProperty.Size, responseTime, downloadTime, szStatus);
                    return szReport;
                }

                ProgressMeter progressMeter = new ProgressMeter();
                progressMeter.SetLimit(3);
                progressMeter.Start(L("Testing"));
                for (int iTest = 0; iTest < 3; iTest++)
                {
                    progressMeter.MeterProgress();
                    string szImagePath = Path.Combine(ImageDirectoryTempPath, Guid.NewGuid().ToString() + ".png");
                    imageProperty.MapDomain = lstMapUrl[iTest];

                    NetHelper.HttpRequestParameters httpParas = new NetHelper.HttpRequestParameters(null, NetHelper.HttpRequestMethod.GET);
                    // The request builder takes its arguments by position, so the order of this
                    // array must stay as it is.
                    httpParas.Uri = NetHelper.RequestDict[NetHelper.RequestType.kRequestMapImage].Invoke(new string[]
                    {
                        imageProperty.MapDomain,
                        imageProperty.BBox,
                        imageProperty.BBoxSR,
                        imageProperty.Size,
                        imageProperty.ImageSR,
                        imageProperty.Format,
                        imageProperty.Transparent.ToString()
                    });

                    // Response time runs from just before the export request to its reply;
                    // download time is measured separately around the file download.
                    DateTime requestTime = DateTime.Now;
                    NetHelper.WebRequestInvoke(httpParas, out NetHelper.HttpResponseResult httpResult);
                    if (httpResult.StatusCode != HttpStatusCode.OK || string.IsNullOrEmpty(httpResult.Body))
                    {
                        TimeSpan failedSpan = DateTime.Now - requestTime;
                        iSuccessCount--;
                        szTestResult += BuildTestReport(iTest, Math.Round(failedSpan.TotalSeconds, 3), 0, L("Failed"));
                        continue;
                    }

                    TimeSpan responseSpan = DateTime.Now - requestTime;
                    dTotalResponseTime += responseSpan.TotalSeconds;
                    // The reply must be JSON carrying an href with the image URL; a body that is
                    // not JSON throws out to the outer catch and ends the whole test.
                    string szImageUrl = (string)JObject.Parse(httpResult.Body)["href"];
                    if (string.IsNullOrEmpty(szImageUrl))
                    {
                        TimeSpan failedSpan = DateTime.Now - requestTime;
                        iSuccessCount--;
                        szTestResult += BuildTestReport(iTest, Math.Round(failedSpan.TotalSeconds, 3), 0, L("Failed"));
                    }
                    else
                    {
                        DateTime downloadTime = DateTime.Now;
                        NetHelper.DownloadFile(szImageUrl, szImagePath);
                        TimeSpan downloadSpan = DateTime.Now - downloadTime;
                        dTotalDownloadTime += downloadSpan.TotalSeconds;
                        szTestResult += BuildTestReport(iTest, Math.Round(responseSpan.TotalSeconds, 3), Math.Round(downloadSpan.TotalSeconds, 3), L("Successed"));
                    }
                }
                progressMeter.Stop();
                progressMeter.Dispose();

                double dAverageResponseTime = 0d;
                double dAverageDownloadTime = 0d;
                if (iSuccessCount != 0)
                {
                    dAverageResponseTime = dTotalResponseTime / iSuccessCount;
                    dAverageDownloadTime = dTotalDownloadTime / iSuccessCount;
                }
                Cad.Editor.WriteMessage("\n" + szTestResult + string.Format(L("Average Response Time:") + "\n" + L("Average Download Time:") + "\n", Math.Round(dAverageResponseTime, 3), Math.Round(dAverageDownloadTime, 3)));
            }
            catch (Exception)
            {
                Cad.Editor.WriteMessage("\n" + L("Test failed!"));
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Writes one fixed-name entry into the named-object dictionary of the current drawing, or
        /// of dbExternal when given, inside the caller's transaction, which the caller must commit.
        /// SetAt replaces an existing entry with the same key, so repeated saves do not pile up.
        /// </summary>
        public static void AddDictionaryData(ArcGISDicKey dicKey, object objValue, Transaction TopTrans, Database dbExternal = null)
        {
            DBDictionary namedDbDic;
            if (dbExternal == null)
                namedDbDic = TopTrans.GetObject(Cad.Database.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
            else
                namedDbDic = TopTrans.GetObject(dbExternal.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;

            switch (dicKey)
            {
                // Always a new empty dictionary; objValue is not read for this key.
                case ArcGISDicKey.ESRI_DOMAINS:
                    DBDictionary domainsDic = new DBDictionary();
                    namedDbDic.SetAt(dicKey.GetDescription(), domainsDic);
                    TopTrans.AddNewlyCreatedDBObject(domainsDic, true);
                    break;
                case ArcGISDicKey.ESRI_EXTENT:
                    // objValue must be a list of two points followed by a text: the points go
                    // under group code 10 and the text under 1. A shorter list throws on indexing.
                    List<object> lstExtent = objValue as List<object>;
                    Xrecord extentRec = new Xrecord();
                    extentRec.Data = new ResultBuffer(new TypedValue(10, lstExtent[0]), new TypedValue(10, lstExtent[1]), new TypedValue(1, lstExtent[2]));
                    namedDbDic.SetAt(dicKey.GetDescription(), extentRec);
                    TopTrans.AddNewlyCreatedDBObject(extentRec, true);
                    break;
                // Stored under group code 290, the boolean code that DetectArcGISDictionary reads
                // back with Convert.ToInt16.
                case ArcGISDicKey.ESRI_EXTENT_VISIBLE:
                    Xrecord visibleRec = new Xrecord();
                    visibleRec.Data = new ResultBuffer(new TypedValue(290, objValue));
                    namedDbDic.SetAt(dicKey.GetDescription(), visibleRec);
                    TopTrans.AddNewlyCreatedDBObject(visibleRec, true);
                    break;
                case ArcGISDicKey.ESRI_MAPLAYERS:
                    Xrecord mapLayersRec = new Xrecord();
                    mapLayersRec.Data = new ResultBuffer(new TypedValue(1, objValue));
                    namedDbDic.SetAt(dicKey.GetDescription(), mapLayersRec);
                    TopTrans.AddNewlyCreatedDBObject(mapLayersRec, true);
                    break;
                case ArcGISDicKey.ESRI_PRJ:
                    Xrecord prjRec = new Xrecord();
                    prjRec.Data = new ResultBuffer(new TypedValue(1, objValue));
                    namedDbDic.SetAt(dicKey.GetDescription(), prjRec);
                    TopTrans.AddNewlyCreatedDBObject(prjRec, true);
                    break;
                // Document features and any other key produce no write.
                case ArcGISDicKey.ESRI_FEATURES:
                default:
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the ESRI_WEBFEATURELAYERS dictionary from scratch, replacing the one saved
        /// before, with one hard-owned sub-dictionary per layer and one entry per public property
        /// of WebFeatureLayerInfo. A layer that throws midway is left partly written and the rest
        /// continue; the method returns true in every case.
        /// </summary>
        public static bool SaveWebFeatureDictionary(Transaction TopTrans, Dictionary<string, WebFeatureLayerInfo> webFeatureLayers, Database dbExternal = null)
        {
            DBDictionary namedDbDic;
            if (dbExternal == null)
                namedDbDic = TopTrans.GetObject(Cad.Database.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
            else
                namedDbDic = TopTrans.GetObject(dbExternal.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;

            DBDictionary webFeaturesDic = new DBDictionary();
            // TreatElementsAsHard makes the dictionary hard-own its entries, and every nested
            // dictionary built here is set up the same way.
            webFeaturesDic.TreatElementsAsHard = true;
            namedDbDic.SetAt(ArcGISDicKey.ESRI_WEBFEATURELAYERS.GetDescription(), webFeaturesDic);
            TopTrans.AddNewlyCreatedDBObject(webFeaturesDic, true);

            if (webFeatureLayers.Count > 0)
            {
                webFeatureLayers.Keys.ToList().ForEach(webFeature =>
                {
                    try
                    {
                        DBDictionary webFeatureDic = new DBDictionary();
                        webFeatureDic.TreatElementsAsHard = true;
                        webFeaturesDic.SetAt(webFeature, webFeatureDic);
                        TopTrans.AddNewlyCreatedDBObject(webFeatureDic, true);

                        WebFeatureLayerInfo wflInfo = webFeatureLayers[webFeature];
                        PropertyInfo[] pInfo = wflInfo.GetType().GetProperties();

                        foreach (PropertyInfo propty in pInfo)
                        {
                            Xrecord xRec = new Xrecord();
                            if (propty.Name == "ESRI_Subtypes")
                            {
                                // No subtypes means no entry, so reloading keeps the default
                                // subtype collection.
                                if (wflInfo.ESRI_Subtypes.Count == 0)
                                    continue;
                                DBDictionary dbSubTypesDic = new DBDictionary();
                                dbSubTypesDic.TreatElementsAsHard = true;

                                webFeatureDic.SetAt(propty.Name, dbSubTypesDic);
                                TopTrans.AddNewlyCreatedDBObject(dbSubTypesDic, true);

                                wflInfo.ESRI_Subtypes.Keys.ToList().ForEach(subLayer =>
                                {
                                    DBDictionary dbSubLayerDic = new DBDictionary();
                                    dbSubTypesDic.SetAt(subLayer, dbSubLayerDic);
                                    TopTrans.AddNewlyCreatedDBObject(dbSubLayerDic, true);

                                    WebFeatureLayerInfo.SubLayerInfo subLayer_Info = wflInfo.ESRI_Subtypes[subLayer];
                                    PropertyInfo[] subLayerPInfo = subLayer_Info.GetType().GetProperties();
                                    foreach (PropertyInfo subPropty in subLayerPInfo)
                                    {
                                        // The subtype's attribute map becomes a nested dictionary
                                        // filled by ProcessSubDicData; every other subtype
                                        // property becomes one Xrecord through
                                        // ProcessPropertyData.
                                        if (subPropty.Name == ArcGISDicKey.ESRI_ATTRIBUTES.ToString())
                                        {
                                            DBDictionary dbAttributesDic = new DBDictionary();
                                            dbAttributesDic.TreatElementsAsHard = true;
                                            dbSubLayerDic.SetAt(ArcGISDicKey.ESRI_ATTRIBUTES.GetDescription(), dbAttributesDic);
                                            TopTrans.AddNewlyCreatedDBObject(dbAttributesDic, true);

                                            ProcessSubDicData(TopTrans, subLayer_Info.ESRI_ATTRIBUTES, ref dbAttributesDic);
                                        }
                                        else
                                        {
                                            ProcessPropertyData(subPropty, subLayer_Info, out xRec);
                                            dbSubLayerDic.SetAt(subPropty.Name, xRec);
                                            TopTrans.AddNewlyCreatedDBObject(xRec, true);
                                        }
                                    }
                                });
                            }
                            else if (propty.Name == "OriginalIDs")
                            {
                                // Each pair is written as an object id under code 330 followed by
                                // the feature id under code 90, e.g. two features give four
                                // values; DetectArcGISDictionary regroups them in pairs.
                                ResultBuffer rstBuff = new ResultBuffer();
                                wflInfo.OriginalIDs.ForEach(data =>
                                {
                                    rstBuff.Add(new TypedValue(330, data[0]));
                                    rstBuff.Add(new TypedValue(90, data[1]));
                                });
                                xRec.Data = rstBuff;
                                webFeatureDic.SetAt(propty.Name, xRec);
                                TopTrans.AddNewlyCreatedDBObject(xRec, true);
                            }
                            else if (propty.Name == "ESRI_ATTRIBUTES")
                            {
                                DBDictionary dbAttributesDic = new DBDictionary();
                                dbAttributesDic.TreatElementsAsHard = true;
                                webFeatureDic.SetAt(ArcGISDicKey.ESRI_ATTRIBUTES.GetDescription(), dbAttributesDic);
                                TopTrans.AddNewlyCreatedDBObject(dbAttributesDic, true);
                                ProcessSubDicData(TopTrans, wflInfo.ESRI_ATTRIBUTES, ref dbAttributesDic);
                            }
                            else if (propty.Name == "ModifiedIDs")
                            {
                                // Only ObjectId items are kept, and a null list yields an Xrecord
                                // with an empty buffer.
                                ResultBuffer rstBuff = new ResultBuffer();
                                wflInfo.ModifiedIDs?.ForEach(data =>
                                {
                                    if (data is ObjectId)
                                        rstBuff.Add(new TypedValue(330, data));
                                });
                                xRec.Data = rstBuff;
                                webFeatureDic.SetAt(propty.Name, xRec);
                                TopTrans.AddNewlyCreatedDBObject(xRec, true);
                            }
                            else
                            {
                                ProcessPropertyData(propty, wflInfo, out xRec);
                                webFeatureDic.SetAt(propty.Name, xRec);
                                TopTrans.AddNewlyCreatedDBObject(xRec, true);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// Chooses the group code from the runtime type of the property value: text 1, except
        /// FeatureQuery which uses code 8, int 90, bool 290 and ObjectId 330. A null value or any
        /// other type returns an Xrecord with no data, which ProcessFeatureContent reads back as
        /// null.
        /// </summary>
        private static void ProcessPropertyData(PropertyInfo propty, object obj, out Xrecord xRec)
        {
            xRec = new Xrecord();
            Type propertyType = propty.GetValue(obj)?.GetType();
            if (propertyType == null)
                return;
            if (propertyType == typeof(string))
            {
                if (propty.Name == "FeatureQuery")
                    xRec.Data = new ResultBuffer
                    {
                        { new TypedValue(8, propty.GetValue(obj)) }
                    };
                else
                    xRec.Data = new ResultBuffer
                    {
                        { new TypedValue(1, propty.GetValue(obj)) }
                    };
            }
            else if (propertyType == typeof(int))
                xRec.Data = new ResultBuffer
                    {
                        { new TypedValue(90, propty.GetValue(obj)) }
                    };
            else if (propertyType == typeof(bool))
                xRec.Data = new ResultBuffer
                    {
                        { new TypedValue(290, propty.GetValue(obj)) }
                    };
            else if (propertyType == typeof(ObjectId))
                xRec.Data = new ResultBuffer
                    {
                        { new TypedValue(330, propty.GetValue(obj)) }
                    };
        }
        /// <summary>
        /// Mirrors a nested name-to-value map into hard-owned database dictionaries, one Xrecord
        /// per leaf: text 1, bool 290, int 90, ObjectId 330, and a default TypedValue for null. A
        /// value of any other type, such as a double, gets an Xrecord with no data.
        /// </summary>
        private static void ProcessSubDicData(Transaction trans, Dictionary<string, object> dic, ref DBDictionary dbDic)
        {
            foreach (string key in dic.Keys.ToList())
            {
                if (dic[key] is Dictionary<string, object>)
                {
                    DBDictionary childDic = new DBDictionary();
                    childDic.TreatElementsAsHard = true;
                    dbDic.SetAt(key, childDic);
                    trans.AddNewlyCreatedDBObject(childDic, true);
                    ProcessSubDicData(trans, dic[key] as Dictionary<string, object>, ref childDic);
                }
                else
                {
                    Xrecord xRec = new Xrecord();
                    if (dic[key] == null)
                        xRec.Data = new ResultBuffer { { new TypedValue() } };
                    else if (dic[key] is string)
                        xRec.Data = new ResultBuffer { { new TypedValue(1, dic[key]) } };
                    else if (dic[key] is bool)
                        xRec.Data = new ResultBuffer { { new TypedValue(290, dic[key]) } };
                    else if (dic[key] is int)
                        xRec.Data = new ResultBuffer { { new TypedValue(90, dic[key]) } };
                    else if (dic[key] is ObjectId)
                        xRec.Data = new ResultBuffer { { new TypedValue(330, dic[key]) } };

                    dbDic.SetAt(key, xRec);
                    trans.AddNewlyCreatedDBObject(xRec, true);
                }
            }
        }

        /// <summary>
        /// Acts only while the drawing has neither map layers nor web feature layers, i.e. when the
        /// first data is added: the view zooms to the box and, if no project area exists yet, the
        /// box becomes it. A second layer leaves the view alone.
        /// </summary>
        private static void InitProjectAreaAndView(BoundingBox bBox)
        {
            if (ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.Count == 0 && ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Count == 0)
            {
                CadHelper.ZoomToView(bBox);
                if (null == (ArcGISInfoDic[CadDocument.FullPath].ProjectArea))
                {
                    SetProjectArea(bBox);
                }
            }
        }

        /// <summary>
        /// The active drawing must have a record, since it is indexed without a check. Without a
        /// coordinate system the WKID 3857 entry is assigned. The service's JSON description is
        /// fetched; an invalid URI returns silently and a non-OK status prints a message. The new
        /// layer is appended to the end of the list.
        /// </summary>
        public static void AddMapLayer(string szMapUri, string szAboutMapUrl = "")
        {
            try
            {
                using (Cad.LockDocument)
                {
                    ///解决打印后关闭DWG文件可能会崩溃的问题
                    Cad.Editor.UpdateTiledViewportsInDatabase();
                }
            }
            catch
            {
                return;
            }
            if (ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem == null)
                ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem = ProjectedCoordinate.Find(crdn => { return crdn.WKID == 3857; });

            InitProjectAreaAndView(ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem.XYExtent);

            NetHelper.HttpRequestParameters httpParas;
            NetHelper.HttpResponseResult httpResult;

            string url = $"{szMapUri}?f=json";
            httpParas = new NetHelper.HttpRequestParameters();
            httpParas.RequestMethod = NetHelper.HttpRequestMethod.GET;
            try
            {
                httpParas.Uri = new Uri(url);
            }
            catch
            {
                return;
            }
            NetHelper.WebRequestInvoke(httpParas, out httpResult);
            if (httpResult.StatusCode != HttpStatusCode.OK)
            {
                CadConsole.WriteLine(L("Request map image failed!") + "\n");
                return;
            }

            JsonMapImageDetail mapDetail = JsonConvert.DeserializeObject<MapLayerInfo>(httpResult.Body).ToJsonMapImageDetail(szMapUri, szAboutMapUrl, CadDocument.FullPath);

            ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.Add(mapDetail);
            // Every layer with the same source URI has its tiles drawn, so adding a URI a second
            // time redraws the earlier copy as well.
            ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.ForEach(mapLayer =>
            {
                if (mapLayer.SourceUri == szMapUri)
                {
                    foreach (int vpNum in CadHelper.GetAllViewportNumber())
                    {
                        if (mapLayer.TileMapDic.Keys.Contains(vpNum))
                        {
                            mapLayer.TileMapDic[vpNum]?.DrawTransientImageAsync(false, CadDocument.FullPath);
                        }
                    }
                }
            });

            // With more than one layer, the first in the list is redrawn when visible, after the
            // new layer's tiles have started.
            if (ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.Count > 1)
            {
                JsonMapImageDetail jsonMapDetail = ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers[0];
                if (jsonMapDetail.Visible)
                {
                    RedrawTopMapLayer(jsonMapDetail);
                }
            }
            // Only the new layer is passed to the palette, which adds it to what it already shows.
            ContentPalette?.UpdateWorldImageLayer(new List<JsonMapImageDetail> { mapDetail });
            CadConsole.WriteLine(string.Format(L("Add {0} map successed!") + "\n", mapDetail.Name));
        }

        /// <summary>
        /// Two passes: the first sets Abort on the tile in every viewport and erases its transient
        /// image, and only then does the second clear Abort and start redrawing, so no viewport
        /// starts drawing while another still shows the old image.
        /// </summary>
        public static void RedrawTopMapLayer(JsonMapImageDetail topMapLayer)
        {
            foreach (int vpNum in CadHelper.GetAllViewportNumber())
            {
                if (topMapLayer.TileMapDic.Keys.Contains(vpNum))
                {
                    topMapLayer.TileMapDic[vpNum].Abort = true;
                    topMapLayer.TileMapDic[vpNum].EraseTransient();
                }
            }

            foreach (int vpNum in CadHelper.GetAllViewportNumber())
            {
                if (topMapLayer.TileMapDic.Keys.Contains(vpNum))
                {
                    topMapLayer.TileMapDic[vpNum].Abort = false;
                    topMapLayer.TileMapDic[vpNum]?.DrawTransientImageAsync(true, CadDocument.FullPath);
                }
            }
        }

        /// <summary>
        /// The map extent for identify is the tile bounding of the current viewport, or the layer's
        /// full extent when that viewport has no tile map. A hidden layer, or an extent that yields
        /// a zero image width or height, is refused with a message.
        /// </summary>
        public static void IdentifyMapLayer(JsonMapImageDetail jsonMapDetail)
        {
            int iVpNum = Ext.CurrentViewportNumber(Cad.Editor);
            BoundingBox bRect = jsonMapDetail.TileMapDic.Keys.Contains(iVpNum) ? jsonMapDetail.TileMapDic[iVpNum].CurrentBounding : jsonMapDetail.FullExtent;
            int[] imageProportion = CadHelper.GetImgPropFromBounding(bRect);

            if (!jsonMapDetail.Visible || imageProportion[0] == 0 || imageProportion[1] == 0)
            {
                CadConsole.WriteLine(L("Identify not supported when map layer is invisible...") + "\n");
                return;
            }

            JigHelper.RectangleJig jig = new JigHelper.RectangleJig();
            if (Cad.Editor.Drag(jig).Status != PromptStatus.OK)
                return;
            jig.SetCount(1);
            if (Cad.Editor.Drag(jig).Status != PromptStatus.OK)
                return;

            Polyline polyline = jig.Entity as Polyline;
            double[] x = { polyline.GetPoint2dAt(0).X, polyline.GetPoint2dAt(1).X, polyline.GetPoint2dAt(2).X, polyline.GetPoint2dAt(3).X };
            double[] y = { polyline.GetPoint2dAt(0).Y, polyline.GetPoint2dAt(1).Y, polyline.GetPoint2dAt(2).Y, polyline.GetPoint2dAt(3).Y };
            BoundingBox boundingBox = new BoundingBox
            {
                XMin = x.Min(),
                YMin = y.Min(),
                XMax = x.Max(),
                YMax = y.Max()
            };
            polyline.Dispose();
            jig.Entity.Dispose();

            //获取DPI
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);

            // When the drawing's coordinate system gives no JSON text, the WKID 3857 entry is used
            // instead.
            string szCoordinate = CoordinateHelper.GetJsonCoordinate(ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem, true);
            if (string.IsNullOrEmpty(szCoordinate))
                szCoordinate = CoordinateHelper.GetJsonCoordinate(ProjectedCoordinate.Find(coord => { return coord.WKID == 3857; }), true);

            // Positional arguments for the identify request: the service URL, the envelope
            // geometry type, the picked box as xmin,ymin,xmax,ymax, a tolerance of 10, the map
            // extent, then width, height and DPI, followed by fixed flags, the spatial reference
            // and the reply format.
            Uri url = NetHelper.RequestDict[NetHelper.RequestType.kRequestMapIdentify].Invoke(new string[]
            {
               jsonMapDetail.SourceUri ?? "",  //map service url
               QueryFeatureLayerEntity.eGeometryType.esriGeometryEnvelope.ToString(),
               $"{boundingBox.XMin},{boundingBox.YMin},{boundingBox.XMax},{boundingBox.YMax}",
               "10",
               $"{bRect.XMin},{bRect.YMin},{bRect.XMax},{bRect.YMax}",
               $"{imageProportion[0]},{imageProportion[1]},{graphics.DpiX}",
               "false",
               "all",
               szCoordinate,
               "json"
            });

            NetHelper.HttpRequestParameters httpParas = new NetHelper.HttpRequestParameters();
            httpParas.RequestMethod = NetHelper.HttpRequestMethod.GET;
            try
            {
                httpParas.Uri = url;
            }
            catch (Exception)
            {
                return;
            }
            NetHelper.WebRequestInvoke(httpParas, out NetHelper.HttpResponseResult httpResult);
            if (httpResult.StatusCode != HttpStatusCode.OK)
                return;

            IdentityMapLayerResults identityResult = JsonConvert.DeserializeObject<IdentityMapLayerResults>(httpResult.Body);

            Dictionary<string, List<object>> resultsDic = new Dictionary<string, List<object>>();
            // Results are grouped by layer name, each one's attributes copied into an
            // ExpandoObject through its dictionary interface; results whose attributes are not a
            // JObject are skipped. For instance, results from layers A, A and B give A with two
            // items and B with one. With no groups no dialog opens.
            identityResult.Results.ForEach(details =>
            {
                dynamic dyFeature = new System.Dynamic.ExpandoObject();
                JObject objFeature = details.Attributes as JObject;
                if (objFeature != null)
                {
                    foreach (var attri in objFeature)
                    {
                        var docAttriInfo = (IDictionary<string, object>)dyFeature;
                        docAttriInfo.Add(attri.Key, attri.Value?.Value<object>());
                    }

                    if (!resultsDic.Keys.Contains(details.LayerName))
                    {
                        resultsDic.Add(details.LayerName, new List<object>());
                        resultsDic[details.LayerName].Add(dyFeature);
                    }
                    else
                    {
                        resultsDic[details.LayerName].Add(dyFeature);
                    }
                }
            });

            if (resultsDic.Keys.Count == 0)
                return;
            ArcGIS.Forms.IdentifyMapLayer identify = new ArcGIS.Forms.IdentifyMapLayer(jsonMapDetail.Name, resultsDic)
            {
                ShowInTaskbar = false
            };
            new WindowInteropHelper(identify).Owner = Gssoft.Gscad.ApplicationServices.Core.Application.MainWindow.Handle;
            identify.ShowDialog();
        }

        /// <summary>
        /// Imports every layer of a feature service as locked CAD layers and polylines, into the
        /// current drawing or into dbExternal. The order is: check the URI, read the service
        /// description, handle token errors, settle coordinate system and view, then per layer read
        /// drawing info, query features, create layers and write entities.
        /// </summary>
        public static void AddWebFeatureLayer(string szFeatureUri, Transaction TopTrans, ref Dictionary<string, WebFeatureLayerInfo> webFeatureLayers, bool bRequestToken = false, Database dbExternal = null, XmlCoordinateSystem xmlCrdn = null)
        {
            // Undo recording is turned off for the whole import and turned back on however it
            // ends.
            Cad.Database.DisableUndoRecording(true);
            try
            {
                if (string.IsNullOrWhiteSpace(szFeatureUri))
                {
                    CadConsole.WriteLine(L("Invalid Input.") + "\n");
                    return;
                }
                if (!szFeatureUri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !szFeatureUri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // If the URI does not start with a scheme, assume HTTPS by default
                    szFeatureUri = "https://" + szFeatureUri;
                }
                if (!Uri.TryCreate(szFeatureUri, UriKind.Absolute, out Uri result) || (result.Scheme != Uri.UriSchemeHttp && result.Scheme != Uri.UriSchemeHttps))
                {
                    CadConsole.WriteLine(L("Invalid Input.") + "\n");
                    return;
                }
                NetHelper.HttpRequestParameters httpParas;
                NetHelper.HttpResponseResult httpResult;
                httpParas = new NetHelper.HttpRequestParameters();
                httpParas.RequestMethod = NetHelper.HttpRequestMethod.GET;
                //获取FeatureLayers
                if (bRequestToken)
                    httpParas.Uri = NetHelper.RequestDict[NetHelper.RequestType.kRequestWebFeatureWithToken]
                        .Invoke(new string[] { szFeatureUri, localSetting.AuthorizeInfo.AccessToken });
                else
                    httpParas.Uri = NetHelper.RequestDict[NetHelper.RequestType.kRequestWebFeature]
                        .Invoke(new string[] { szFeatureUri });

                NetHelper.WebRequestInvoke(httpParas, out httpResult);
                if (httpResult.StatusCode != HttpStatusCode.OK)
                {
                    if (dbExternal == null)
                        CadConsole.WriteLine(L("Request web feature failed, please retry later.") + "\n");

                    return;
                }
                // The reply is parsed as an error first; the codes below retry the whole import
                // with a token, and any other error code falls through to normal parsing.
                NetHelper.AuthorizeError authorizeError = JsonConvert.DeserializeObject<NetHelper.AuthorizeError>(httpResult.Body);
                if (authorizeError.ErrorDetails != null)
                {
                    switch (authorizeError.ErrorDetails.Code)
                    {
                        case 498:
                            // The refresh token counts as valid while RequestTime plus
                            // RefreshTokenExpiresIn seconds is still ahead of now, e.g. a lifetime
                            // of 3600 s with the request made 3601 s ago sends the user to the
                            // login dialog instead of refreshing. RefreshToken does not update
                            // RequestTime, so this window keeps counting from the original
                            // sign-in.
                            DateTime beginDateTime = Convert.ToDateTime(localSetting.AuthorizeInfo.RequestTime);
                            if (beginDateTime.AddSeconds(localSetting.AuthorizeInfo.RefreshTokenExpiresIn) > DateTime.Now)
                            {
                                if (!RefreshToken())
                                    return;
                            }
                            else
                            {
                                Login login = new Login
                                {
                                    ShowInTaskbar = false
                                };
                                new WindowInteropHelper(login).Owner = Gssoft.Gscad.ApplicationServices.Core.Application.MainWindow.Handle;
                                if (login.ShowDialog().GetValueOrDefault() == false)
                                    return;
                            }
                            AddWebFeatureLayer(szFeatureUri, TopTrans, ref webFeatureLayers, true, dbExternal, xmlCrdn);
                            return;
                        case 499:
                            // A login dialog appears only when no token pair is stored; otherwise
                            // the retry goes straight ahead with the stored access token.
                            if (localSetting.AuthorizeInfo == null ||
                                string.IsNullOrEmpty(localSetting.AuthorizeInfo.AccessToken) ||
                                string.IsNullOrEmpty(localSetting.AuthorizeInfo.RefreshToken))
                            {
                                Login login = new Login()
                                {
                                    ShowInTaskbar = false,
                                };
                                new WindowInteropHelper(login).Owner = Gssoft.Gscad.ApplicationServices.Core.Application.MainWindow.Handle;
                                if (login.ShowDialog().GetValueOrDefault() == false)
                                    return;
                            }
                            AddWebFeatureLayer(szFeatureUri, TopTrans, ref webFeatureLayers, true, dbExternal, xmlCrdn);
                            return;
                        case 400:
                            CadConsole.WriteLine(L("Invalid URL.") + "\n");
                            return;
                        default:
                            break;
                    }
                }
                FeatureLayerLayerInfo featureLayerInfo = JsonConvert.DeserializeObject<FeatureLayerLayerInfo>(httpResult.Body);

                // A reply with no layers ends the import without a message.
                if (featureLayerInfo == null || featureLayerInfo.LayerList == null || featureLayerInfo.LayerList.Count == 0)
                    return;

                //检查XmlCoordinateSystem
                if (dbExternal == null)
                {
                    // A document with no coordinate system adopts the service's latest WKID from the
                    // shipped list, projected or geographic.
                    if (ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem == null)
                        ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem =
                            CoordinateList.Find(crdn => { return crdn.WKID == featureLayerInfo.SpatialReference.LatestWkid; });
                }

                BoundingBox bounding;
                if (dbExternal == null)
                {
                    // The service's full extent is used only when the drawing's coordinate system
                    // has the service's WKID; otherwise the project area, or failing that the
                    // coordinate system's XY extent, drives the first-layer zoom.
                    if (ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem.WKID == featureLayerInfo.SpatialReference.LatestWkid)
                        bounding = new BoundingBox
                        {
                            XMin = featureLayerInfo.FeatureFullExtent.XMin,
                            YMin = featureLayerInfo.FeatureFullExtent.YMin,
                            XMax = featureLayerInfo.FeatureFullExtent.XMax,
                            YMax = featureLayerInfo.FeatureFullExtent.YMax
                        };
                    else
                        bounding = ArcGISInfoDic[CadDocument.FullPath].ProjectArea == null ?
                            ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem.XYExtent :
                            ArcGISInfoDic[CadDocument.FullPath].ProjectArea.Bounding;

                    InitProjectAreaAndView(bounding);
                }

                foreach (FeatureLayerLayerInfo.Layer layer in featureLayerInfo.LayerList)
                {
                    // The main CAD layer is the service layer name with an ESRI_ prefix, e.g.
                    // Roads becomes ESRI_Roads; subtype layers add an underscore and the subtype
                    // value, e.g. ESRI_Roads_2.
                    string szMainLayerName = string.Format("ESRI_{0}", layer.Name);
                    // Only the current drawing skips layers already loaded under the same name; a
                    // side database receives every layer.
                    if (dbExternal == null && ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Keys.Contains(layer.Name))
                        continue;

                    //获取图层绘制信息
                    httpParas = new NetHelper.HttpRequestParameters(null, NetHelper.HttpRequestMethod.GET);
                    if (bRequestToken)
                        httpParas.Uri = NetHelper.RequestDict[NetHelper.RequestType.kQueryLayerByIdWithToken]
                            .Invoke(new string[] { szFeatureUri, layer.Id.ToString(), localSetting.AuthorizeInfo.AccessToken });
                    else
                        httpParas.Uri = NetHelper.RequestDict[NetHelper.RequestType.kQueryLayerById]
                            .Invoke(new string[] { szFeatureUri, layer.Id.ToString() });

                    NetHelper.WebRequestInvoke(httpParas, out httpResult);
                    if (httpResult.StatusCode != HttpStatusCode.OK)
                    {
                        if (dbExternal == null)
                            CadConsole.WriteLine(L("Request web feature failed, please retry later.") + "\n");
                        return;
                    }

                    FeatureLayerDrawingInfo featureLayerDrawingInfo = JsonConvert.DeserializeObject<FeatureLayerDrawingInfo>(httpResult.Body);
                    // Missing extent, drawing info or geometry type ends the whole import, so
                    // later layers are not processed, while earlier ones remain in the record.
                    if (featureLayerDrawingInfo.Extent == null || featureLayerDrawingInfo.DrawingInfo == null || featureLayerDrawingInfo.GeometryType == null)
                    {
                        if (dbExternal == null)
                            CadConsole.WriteLine(L("Request web feature failed, please retry later.") + "\n");
                        return;
                    }

                    //查询要素
                    string szQueryBody = "";
                    // Features are queried with a POST to the layer's query endpoint. The filter
                    // envelope is the project area when set, else the layer extent; for a side
                    // database it is an empty string, which is still sent because it is not null.
                    string szQueryUrl = string.Format("{0}/{1}/query", szFeatureUri, layer.Id);
                    QueryFeatureLayerEntity queryEntity = new QueryFeatureLayerEntity();
                    queryEntity.F = "json";
                    if (dbExternal == null)
                    {
                        if (ArcGISInfoDic[CadDocument.FullPath].ProjectArea != null)
                        {
                            BoundingBox projectBounding = ArcGISInfoDic[CadDocument.FullPath].ProjectArea.Bounding;
                            queryEntity.Geometry = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", projectBounding.XMin, projectBounding.YMin, projectBounding.XMax, projectBounding.YMax);
                        }
                        else
                        {
                            queryEntity.Geometry = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", featureLayerDrawingInfo.Extent.XMin, featureLayerDrawingInfo.Extent.YMin, featureLayerDrawingInfo.Extent.XMax, featureLayerDrawingInfo.Extent.YMax);
                        }
                    }
                    else
                    {
                        queryEntity.Geometry = "";
                    }
                    queryEntity.GeometryType = QueryFeatureLayerEntity.eGeometryType.esriGeometryEnvelope.ToString();
                    XmlCoordinateSystem queryCrdn = dbExternal == null ? ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem : xmlCrdn;
                    queryEntity.InSR = CoordinateHelper.GetJsonCoordinate(queryCrdn, true);
                    queryEntity.OutFields = "*";
                    queryEntity.OutSR = CoordinateHelper.GetJsonCoordinate(queryCrdn, true);
                    queryEntity.ReturnGeometry = true;
                    queryEntity.ReturnTrueCurves = true;
                    queryEntity.ReturnZ = true;
                    // HttpUtility.UrlEncode turns "1=1" into "1%3d1" so the equals sign survives
                    // inside the form body.
                    queryEntity.Where = HttpUtility.UrlEncode("1=1");
                    if (bRequestToken)
                        queryEntity.Token = localSetting.AuthorizeInfo.AccessToken;

                    PropertyInfo[] queryProperties = queryEntity.GetType().GetProperties();
                    // The form body is built by reflection: each non-null property becomes
                    // "&name=value" with the name lower-cased, e.g. F becomes "&f=json" and
                    // ReturnZ becomes "&returnz=True".
                    for (int iProperty = 0; iProperty < queryProperties.Length; iProperty++)
                    {
                        if (queryProperties[iProperty].GetValue(queryEntity, null) != null)
                            szQueryBody += string.Format(CultureInfo.InvariantCulture, "&{0}={1}", queryProperties[iProperty].Name.ToLower(), queryProperties[iProperty].GetValue(queryEntity, null));
                    }

                    httpParas = new NetHelper.HttpRequestParameters(null, NetHelper.HttpRequestMethod.POST);
                    httpParas.Uri = new Uri(szQueryUrl);
                    httpParas.Body = szQueryBody;
                    httpParas.Accept = "json";
                    httpParas.ContentType = "application/x-www-form-urlencoded";
                    NetHelper.WebRequestInvoke(httpParas, out httpResult);
                    if (httpResult.StatusCode != HttpStatusCode.OK)
                        return;

                    FeatureLayerEntity layerEntity = JsonConvert.DeserializeObject<FeatureLayerEntity>(httpResult.Body);
                    if (layerEntity == null || layerEntity.Features == null)
                    {
                        if (dbExternal == null)
                            CadConsole.WriteLine(L("Request web feature failed, please retry later.") + "\n");
                        return;
                    }
                    // A layer with no features in the query area prints a hint and is skipped; the
                    // loop moves on to the next layer.
                    if (layerEntity.Features.Count == 0)
                    {
                        if (dbExternal == null)
                            CadConsole.WriteLine(L("No features found within the project area. Try expanding your project area.") + "\n");
                        continue;
                    }

                    bool isMultiLayer = false;
                    WebFeatureLayerInfo wflInfo = new WebFeatureLayerInfo();

                    DBDictionary namedDbDic;
                    if (dbExternal == null)
                        namedDbDic = TopTrans.GetObject(Cad.Database.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                    else
                        namedDbDic = TopTrans.GetObject(dbExternal.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;

                    LayerTable layerTbl;
                    if (dbExternal == null)
                        layerTbl = TopTrans.GetObject(Cad.Database.LayerTableId, OpenMode.ForWrite) as LayerTable;
                    else
                        layerTbl = TopTrans.GetObject(dbExternal.LayerTableId, OpenMode.ForWrite) as LayerTable;

                    //创建主图层
                    LayerTableRecord mainLayerTblRec;
                    // A new main layer takes the first three components of the simple renderer's
                    // symbol color as RGB, or white for any other renderer. New or existing, the
                    // layer ends up locked.
                    if (!layerTbl.Has(szMainLayerName))
                    {
                        mainLayerTblRec = new LayerTableRecord();
                        mainLayerTblRec.Name = szMainLayerName;
                        if (featureLayerDrawingInfo.DrawingInfo.Renderer.Type.ToLower() == FeatureLayerDrawingInfo.Renderer.RenderLayerType.simple.ToString().ToLower())
                            mainLayerTblRec.Color = Gssoft.Gscad.Colors.Color.FromRgb(
                                Convert.ToByte(featureLayerDrawingInfo.DrawingInfo.Renderer.SimpleSymbol.Color[0]),
                                Convert.ToByte(featureLayerDrawingInfo.DrawingInfo.Renderer.SimpleSymbol.Color[1]),
                                Convert.ToByte(featureLayerDrawingInfo.DrawingInfo.Renderer.SimpleSymbol.Color[2]));
                        else
                            mainLayerTblRec.Color = Gssoft.Gscad.Colors.Color.FromRgb(Convert.ToByte(255), Convert.ToByte(255), Convert.ToByte(255));
                        mainLayerTblRec.LineWeight = LineWeight.ByLineWeightDefault;
                        mainLayerTblRec.IsLocked = true;
                        layerTbl.Add(mainLayerTblRec);
                        TopTrans.AddNewlyCreatedDBObject(mainLayerTblRec, true);
                    }
                    else
                    {
                        mainLayerTblRec = TopTrans.GetObject(layerTbl[szMainLayerName], OpenMode.ForWrite) as LayerTableRecord;
                        mainLayerTblRec.IsLocked = true;
                    }

                    wflInfo.BlockName = szMainLayerName;
                    wflInfo.CadLayerName = mainLayerTblRec.ObjectId;
                    // ConnectionURL always ends in "/0", which CoordinateTransform strips to
                    // recover the service URI.
                    wflInfo.ConnectionURL = string.Format("{0}/0", szFeatureUri);
                    // Every field name enters the attribute map with an empty value, and the first
                    // field of type esriFieldTypeOID, compared without regard to case, becomes the
                    // OID used to pair entities with feature ids.
                    layerEntity.Fields.ForEach(fieldItem =>
                    {
                        wflInfo.ESRI_ATTRIBUTES.Add(fieldItem.Name, "");
                        if (string.IsNullOrEmpty(wflInfo.OID) && fieldItem.Type.EqualNoCase("esriFieldTypeOID"))
                            wflInfo.OID = fieldItem.Name;
                    });
                    wflInfo.ServiceFullName = layer.Name;
                    wflInfo.QueryOnly = true;
                    string szSubtypeField = featureLayerDrawingInfo.DrawingInfo.Renderer.Field1;
                    wflInfo.SubtypeField = string.IsNullOrEmpty(szSubtypeField) ? "" : szSubtypeField;
                    wflInfo.SourceDrawingInfo = JsonConvert.SerializeObject(featureLayerDrawingInfo.DrawingInfo);
                    wflInfo.SourceTypes = JsonConvert.SerializeObject(featureLayerDrawingInfo.Types);
                    // The geometry type text must match an enum member name exactly; otherwise
                    // Enum.Parse throws out of the method, and the finally block still turns undo
                    // recording back on.
                    wflInfo.FeatureType = ((QueryFeatureLayerEntity.eGeometryType)Enum.Parse(typeof(QueryFeatureLayerEntity.eGeometryType), featureLayerDrawingInfo.GeometryType)).GetDescription();
                    wflInfo.HasM = featureLayerDrawingInfo.HasM;
                    wflInfo.HasZ = featureLayerDrawingInfo.HasZ;
                    wflInfo.HasCurves = false;
                    wflInfo.DEFINITIONEXPRESSION = "";
                    wflInfo.Capabilities = 0;
                    wflInfo.PortalItemId = "";
                    wflInfo.PortalURL = "";
                    wflInfo.ServiceCapabilities = 0;
                    wflInfo.ModifiedIDs = null;

                    //创建子类型图层
                    if (featureLayerDrawingInfo.DrawingInfo.Renderer.Type.ToLower() == FeatureLayerDrawingInfo.Renderer.RenderLayerType.uniqueValue.ToString().ToLower())
                    {
                        isMultiLayer = true;
                        featureLayerDrawingInfo.DrawingInfo.Renderer.UniqueValueInfosList.ForEach(cadSubLayer =>
                        {
                            LayerTableRecord subLayerTblRec;
                            string szSubLayerName = string.Format("{0}_{1}", mainLayerTblRec.Name, cadSubLayer.Value);
                            if (!layerTbl.Has(szSubLayerName))
                            {
                                subLayerTblRec = new LayerTableRecord();
                                subLayerTblRec.Name = szSubLayerName;
                                subLayerTblRec.Color = Gssoft.Gscad.Colors.Color.FromRgb(
                                    Convert.ToByte(cadSubLayer.Symbol.Color[0]),
                                    Convert.ToByte(cadSubLayer.Symbol.Color[1]),
                                    Convert.ToByte(cadSubLayer.Symbol.Color[2]));
                                subLayerTblRec.LineWeight = LineWeight.ByLineWeightDefault;
                                subLayerTblRec.IsLocked = true;
                                layerTbl.Add(subLayerTblRec);
                                TopTrans.AddNewlyCreatedDBObject(subLayerTblRec, true);
                            }
                            else
                            {
                                subLayerTblRec = TopTrans.GetObject(layerTbl[szSubLayerName], OpenMode.ForWrite) as LayerTableRecord;
                                subLayerTblRec.IsLocked = true;
                            }

                            wflInfo.ESRI_Subtypes.Add(cadSubLayer.Value, new WebFeatureLayerInfo.SubLayerInfo
                            {
                                BlockName = szSubLayerName,
                                CadLayerName = subLayerTblRec.ObjectId,
                                ESRI_ATTRIBUTES = wflInfo.ESRI_ATTRIBUTES,
                                FeatureQuery = szSubLayerName,
                                SubtypeLayer = szSubLayerName,
                                SubtypeValue = cadSubLayer.Value
                            });
                        });
                    }

                    BlockTable blkTbl;
                    if (dbExternal == null)
                        blkTbl = TopTrans.GetObject(Cad.Database.BlockTableId, OpenMode.ForWrite) as BlockTable;
                    else
                        blkTbl = TopTrans.GetObject(dbExternal.BlockTableId, OpenMode.ForWrite) as BlockTable;
                    BlockTableRecord blkTblRec = TopTrans.GetObject(blkTbl[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    //生成要素实体
                    layerEntity.Features.ForEach(entity =>
                    {
                        string szEntityLayerName = "";
                        bool bIsGroup = false;
                        bool bIsFirstInGroup = true;
                        Group group = new Group();
                        ObjectIdCollection groupEntityIds = new ObjectIdCollection();
                        JObject entityAttributes = entity.Attributes as JObject;

                        // With subtypes, the feature's renderer field value picks its layer: empty
                        // or a single space keeps the main layer, otherwise e.g. value 3 gives
                        // ESRI_Roads_3. A value with no matching CAD layer leaves the polyline on
                        // its default layer, because LayerId is assigned only when the layer
                        // exists.
                        if (isMultiLayer)
                        {
                            string szSubtypeValue = (string)(entity.Attributes as JObject)[featureLayerDrawingInfo.DrawingInfo.Renderer.Field1];
                            if (string.IsNullOrEmpty(szSubtypeValue) || szSubtypeValue == " ")
                                szEntityLayerName = szMainLayerName;
                            else
                                szEntityLayerName = string.Format("{0}_{1}", mainLayerTblRec.Name, szSubtypeValue);
                        }
                        else
                        {
                            szEntityLayerName = szMainLayerName;
                        }

                        // Returning from the lambda skips a feature without geometry and moves on
                        // to the next one.
                        if (entity.Geometry == null)
                            return;

                        // A feature with several parts becomes a group of polylines, registered
                        // under a GUID name in ACAD_GROUP when that dictionary exists.
                        if (entity.Geometry.FinalResults.Count > 1)
                        {
                            bIsGroup = true;
                            if (namedDbDic.Contains("ACAD_GROUP"))
                            {
                                DBDictionary groupDic = TopTrans.GetObject(namedDbDic["ACAD_GROUP"], OpenMode.ForWrite) as DBDictionary;
                                groupDic.UpgradeOpen();
                                groupDic.SetAt(Guid.NewGuid().ToString(), group);
                            }
                        }

                        for (int iPart = 0; iPart < entity.Geometry.FinalResults.Count; iPart++)
                        {
                            Polyline polyline = new Polyline();
                            DBDictionary attributesDic = new DBDictionary();
                            attributesDic.TreatElementsAsHard = true;
                            // Each vertex uses only its first two coordinates, with zero bulge and
                            // widths, so every part becomes a flat polyline of straight segments.
                            for (int iVertex = 0; iVertex < entity.Geometry.FinalResults[iPart].Count; iVertex++)
                            {
                                polyline.AddVertexAt(iVertex, new Point2d(entity.Geometry.FinalResults[iPart][iVertex][0], entity.Geometry.FinalResults[iPart][iVertex][1]), 0d, 0d, 0d);
                            }
                            if (layerTbl.Has(szEntityLayerName))
                                polyline.LayerId = layerTbl[szEntityLayerName];
                            polyline.ColorIndex = ColorIndex.ByLayer;
                            polyline.LineWeight = LineWeight.ByLayer;
                            blkTblRec.AppendEntity(polyline);

                            // For a group, only the first part creates the group's extension
                            // dictionary, stores the attribute dictionary and records the group
                            // with the feature id; later parts clear bIsFirstInGroup so attributes
                            // are written once per feature. A single-part feature gets these on
                            // its own polyline.
                            if (bIsGroup)
                            {
                                groupEntityIds.Add(polyline.ObjectId);
                                if (group.ExtensionDictionary == ObjectId.Null)
                                {
                                    group.CreateExtensionDictionary();
                                    (TopTrans.GetObject(group.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary).SetAt(ArcGISDicKey.ESRI_ATTRIBUTES.ToString(), attributesDic);
                                    // For groups the id is stored as an int, as for single entities,
                                    // so that it saves under the integer group code.
                                    wflInfo.OriginalIDs.Add(new object[] { group.ObjectId, (entity.Attributes as JObject)[wflInfo.OID]?.Value<int>() });
                                }
                                else
                                {
                                    bIsFirstInGroup = false;
                                }
                            }
                            else
                            {
                                if (polyline.ExtensionDictionary == ObjectId.Null)
                                    polyline.CreateExtensionDictionary();
                                (TopTrans.GetObject(polyline.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary).SetAt(ArcGISDicKey.ESRI_ATTRIBUTES.ToString(), attributesDic);
                                wflInfo.OriginalIDs.Add(new object[] { polyline.ObjectId, (entity.Attributes as JObject)[wflInfo.OID]?.Value<int>() });
                            }

                            // Attribute types come from the layer's field list: OID and integer
                            // fields use code 90, strings 1, doubles 40, e.g. a double field
                            // holding 12.5 becomes (40, 12.5). An unknown type name or a missing
                            // field falls back to string through the catch; other known types
                            // leave the Xrecord without data.
                            if (entityAttributes != null && entityAttributes.Count > 0 && bIsFirstInGroup)
                            {
                                foreach (KeyValuePair<string, JToken> item in entityAttributes)
                                {
                                    Xrecord xRec = new Xrecord();
                                    FeatureLayerEntity.FieldsClass fieldInfo = layerEntity.Fields.Find(fieldItem => { return fieldItem.Name == item.Key; });
                                    FeatureLayerEntity.FieldsClass.EsriFieldType fieldType;
                                    try
                                    {
                                        fieldType = (FeatureLayerEntity.FieldsClass.EsriFieldType)Enum.Parse(typeof(FeatureLayerEntity.FieldsClass.EsriFieldType), fieldInfo.Type);
                                    }
                                    catch (Exception)
                                    {
                                        fieldType = FeatureLayerEntity.FieldsClass.EsriFieldType.esriFieldTypeString;
                                    }

                                    switch (fieldType)
                                    {
                                        case FeatureLayerEntity.FieldsClass.EsriFieldType.esriFieldTypeOID:
                                        case FeatureLayerEntity.FieldsClass.EsriFieldType.esriFieldTypeInteger:
                                            xRec.Data = new ResultBuffer { { new TypedValue(90, item.Value?.Value<int>()) } };
                                            break;
                                        case FeatureLayerEntity.FieldsClass.EsriFieldType.esriFieldTypeString:
                                            xRec.Data = new ResultBuffer { { new TypedValue(1, item.Value?.Value<string>()) } };
                                            break;
                                        case FeatureLayerEntity.FieldsClass.EsriFieldType.esriFieldTypeDouble:
                                            xRec.Data = new ResultBuffer { { new TypedValue(40, item.Value?.Value<double>()) } };
                                            break;
                                    }
                                    attributesDic.TreatElementsAsHard = true;
                                    attributesDic.SetAt(item.Key, xRec);
                                    TopTrans.AddNewlyCreatedDBObject(xRec, true);
                                }
                                TopTrans.AddNewlyCreatedDBObject(attributesDic, true);
                            }
                            TopTrans.AddNewlyCreatedDBObject(polyline, true);
                        }

                        // Multi-part features get their polylines appended to the group, which is
                        // then added to the transaction; for a single part the unused group and id
                        // collection are disposed.
                        if (bIsGroup)
                        {
                            group.Append(groupEntityIds);
                            TopTrans.AddNewlyCreatedDBObject(group, true);
                            return;
                        }
                        group.Dispose();
                        groupEntityIds.Dispose();
                    });

                    // The current drawing gets the layer in its record, the palette and a message;
                    // a side database only gets it in the caller's dictionary.
                    if (dbExternal == null)
                    {
                        ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Add(layer.Name, wflInfo);
                        ContentPalette?.UpdateWebFeatureLayers(new List<WebFeatureLayerInfo> { wflInfo });
                        CadConsole.WriteLine(string.Format(L("Add {0} web feature successed!") + "\n", layer.Name));
                    }
                    else
                    {
                        webFeatureLayers.Add(layer.Name, wflInfo);
                    }
                }
            }
            finally
            {
                // Runs after every return and exception in the import. It always targets the
                // current drawing's database, also when the entities went into dbExternal.
                Cad.Database.DisableUndoRecording(false);
            }
        }

        /// <summary>
        /// Locks or unlocks CAD layers by substring match and then re-attaches the layer-modified
        /// handler. In root mode a layer whose name contains any web feature layer name is changed;
        /// otherwise a layer whose name contains szKeyName, e.g. Road matches ESRI_Road and
        /// ESRI_Roads_1, and an empty key matches every layer.
        /// </summary>
        public static void WebFeatureLayerLockStatusControl(bool bRootMenu, bool bIsLock, string szKeyName = "")
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                return;

            Transaction acTrans;
            using (acTrans = Cad.StartTransaction)
            {
                LayerTable acLyrTbl;
                acLyrTbl = acTrans.GetObject(Cad.Database.LayerTableId, OpenMode.ForWrite) as LayerTable;
                foreach (ObjectId acObjId in acLyrTbl)
                {
                    LayerTableRecord acLyrTblRec = acTrans.GetObject(acObjId, OpenMode.ForWrite) as LayerTableRecord;
                    if (bRootMenu)
                    {
                        foreach (string szName in ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Keys)
                        {
                            if (acLyrTblRec.Name.Contains(szName))
                            {
                                acLyrTblRec.IsLocked = bIsLock;
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (acLyrTblRec.Name.Contains(szKeyName))
                        {
                            acLyrTblRec.IsLocked = bIsLock;
                        }
                    }
                }
                acTrans.Commit();
            }
            //刷新视图
            Cad.Editor.UpdateScreen();
            IsRegisterDBObjectModifiedEvent(true);
        }
        /// <summary>
        /// Reports true when the layer does not exist, since that is the starting value.
        /// </summary>
        public static bool GetLayerLockStatus(string szLayerName)
        {
            bool bIsLocked = true;
            Transaction acTrans;
            using (acTrans = Cad.StartTransaction)
            {
                LayerTable acLyrTbl;
                acLyrTbl = acTrans.GetObject(Cad.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (acLyrTbl.Has(szLayerName))
                {
                    LayerTableRecord acLyrTblRec = acTrans.GetObject(acLyrTbl[szLayerName], OpenMode.ForRead) as LayerTableRecord;
                    bIsLocked = acLyrTblRec.IsLocked;
                }
                acTrans.Commit();
            }
            return bIsLocked;
        }
        /// <summary>
        /// Exchanges the stored refresh token for a new access token. A reply without an access
        /// token is read again as an error and its description, when present, is printed; on
        /// success only AccessToken changes before the settings are saved, while the refresh token
        /// and RequestTime stay as they were.
        /// </summary>
        public static bool RefreshToken()
        {
            NetHelper.HttpRequestParameters httpParas = new NetHelper.HttpRequestParameters();
            httpParas.RequestMethod = NetHelper.HttpRequestMethod.GET;
            httpParas.Uri = NetHelper.RequestDict[NetHelper.RequestType.kRequestRefreshToken].Invoke(new string[] { ClientId, localSetting.AuthorizeInfo.RefreshToken });
            NetHelper.WebRequestInvoke(httpParas, out NetHelper.HttpResponseResult httpResult);
            if (httpResult.StatusCode != HttpStatusCode.OK)
            {
                CadConsole.WriteLine(L("Sending refresh-token request failed!"));
                return false;
            }
            NetHelper.AuthorizeSuccessed authorizeSuccess = JsonConvert.DeserializeObject<NetHelper.AuthorizeSuccessed>(httpResult.Body);

            if (string.IsNullOrEmpty(authorizeSuccess.AccessToken))
            {
                NetHelper.AuthorizeError refreshTokenError = JsonConvert.DeserializeObject<NetHelper.AuthorizeError>(httpResult.Body);
                if (!string.IsNullOrEmpty(refreshTokenError.ErrorDetails.ErrorDescription))
                    CadConsole.WriteLine(refreshTokenError.ErrorDetails.ErrorDescription);
                else
                    CadConsole.WriteLine(L("Refresh token failed!"));

                return false;
            }
            localSetting.AuthorizeInfo.AccessToken = authorizeSuccess.AccessToken;
            localSetting.SaveToXml();
            return true;
        }

        /// <summary>
        /// Erases the layer's transient image in every viewport it has a tile for and removes it
        /// from the record; the palette is left to the caller.
        /// </summary>
        public static void RemoveMapLayer(JsonMapImageDetail jsonMapImgDetail)
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                return;

            if (jsonMapImgDetail == null)
            {
                CadConsole.WriteLine(L("Remove map Layer failed!") + "\n");
                return;
            }
            jsonMapImgDetail.TileMapDic.Keys.ToList().ForEach(vpNum =>
            {
                jsonMapImgDetail.TileMapDic[vpNum].EraseTransient();
            });
            ArcGISInfoDic[CadDocument.FullPath].WorldMapLayers.Remove(jsonMapImgDetail);
            CadConsole.WriteLine(string.Format(L("Remove {0} map layer successed!") + "\n", jsonMapImgDetail.Name));
        }

        /// <summary>
        /// Removes a web feature layer with undo recording off: the saved dictionary entry whose
        /// key equals the service name, compared without regard to case, is deleted, the main and
        /// subtype layers are unlocked but kept, and every recorded entity or group is erased
        /// before the layer leaves the record.
        /// </summary>
        public static void RemoveWebFeature(WebFeatureLayerInfo wflInfo)
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                return;

            Cad.Database.DisableUndoRecording(true);
            using (Transaction trans = Cad.StartTransaction)
            {
                ObjectId webFeatureDicId;
                if (CadHelper.GetDictionaryContentByName(trans, ArcGISDicKey.ESRI_WEBFEATURELAYERS.GetDescription(), out webFeatureDicId))
                {
                    DBDictionary webFeatureDic = trans.GetObject(webFeatureDicId, OpenMode.ForWrite) as DBDictionary;
                    foreach (DBDictionaryEntry dicEntry in webFeatureDic)
                    {
                        if (dicEntry.Key.EqualNoCase(wflInfo.ServiceFullName))
                        {
                            webFeatureDic.Remove(dicEntry.Value);
                        }
                    }
                }

                string szMainLayerName = string.Format("ESRI_{0}", wflInfo.ServiceFullName);
                LayerTable layerTbl = trans.GetObject(Cad.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTbl.Has(szMainLayerName))
                {
                    LayerTableRecord mainLayerTblRec = trans.GetObject(layerTbl[string.Format("ESRI_{0}", wflInfo.ServiceFullName)], OpenMode.ForWrite) as LayerTableRecord;
                    //没有法删除层，因为INSERT组引用这个层
                    mainLayerTblRec.IsLocked = false;
                }

                wflInfo.ESRI_Subtypes.Keys.ToList().ForEach(subLayer =>
                {
                    string szSubLayerName = string.Format("{0}_{1}", szMainLayerName, subLayer);
                    if (layerTbl.Has(szSubLayerName))
                    {
                        LayerTableRecord subLayerTblRec = trans.GetObject(layerTbl[szSubLayerName], OpenMode.ForWrite) as LayerTableRecord;
                        subLayerTblRec.IsLocked = false;
                    }
                });

                ///删除源
                wflInfo.OriginalIDs.ForEach(obj =>
                {
                    // Each pair's first element must be an ObjectId, as stored at import and
                    // restored by DetectArcGISDictionary. A group is erased along with every
                    // entity it holds.
                    DBObject tempDbObj = trans.GetObject((ObjectId)obj[0], OpenMode.ForWrite);
                    if (tempDbObj is Group)
                    {
                        Group group = tempDbObj as Group;
                        foreach (ObjectId objId in group.GetAllEntityIds())
                        {
                            trans.GetObject(objId, OpenMode.ForWrite).Erase();
                        }
                        group.Erase();
                    }
                    else
                    {
                        tempDbObj.Erase();
                    }
                });
                trans.Commit();
            }

            ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Remove(wflInfo.ServiceFullName);
            CadConsole.WriteLine(string.Format(L("Remove web feature {0} seccessed!") + "\n", wflInfo.ServiceFullName));
            Cad.Database.DisableUndoRecording(false);
        }
        /// <summary>
        /// Refused without a record or when no web feature layer has been added; the optional names
        /// are handed to the table dialog unchanged.
        /// </summary>
        public static int OpenAttributesTable(string szWebFeatureName = "", string szSubLayer = "")
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
            {
                return 0;
            }
            if (ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Count == 0)
            {
                CadConsole.WriteLine(L("Please try again after adding a web feature!") + "\n");
                return 0;
            }

            AttributesTable attributeTable = new AttributesTable(szWebFeatureName, szSubLayer)
            {
                ShowInTaskbar = false,
            };
            new WindowInteropHelper(attributeTable).Owner = Gssoft.Gscad.ApplicationServices.Core.Application.MainWindow.Handle;
            attributeTable.ShowDialog();
            return 1;
        }

        /// <summary>
        /// Collects the features to edit and opens the attribute editor. A pickfirst selection is
        /// used when present: for one named layer it is narrowed to that layer's main and subtype
        /// CAD layers, and when nothing remains the selection is cleared and the method calls
        /// itself to prompt. Without a pickfirst selection the user is prompted, filtered by layer
        /// in named mode.
        /// </summary>
        public static int IdentifyFeature(bool bIsGlobalIdentify = true, string szWebFeatureName = "", string cadLayerName = "")
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
            {
                return 0;
            }

            if (!bIsGlobalIdentify && !ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Keys.Contains(szWebFeatureName))
                return 0;

            PromptSelectionResult selectionRes = null;
            List<ObjectId> lstEntityIds = new List<ObjectId>();
            SelectionSet curSSet = null;

            selectionRes = Cad.Editor.SelectImplied();

            if (selectionRes.Status != PromptStatus.OK)
            {
                if (!bIsGlobalIdentify)
                {
                    if (string.IsNullOrEmpty(szWebFeatureName))
                        return 0;

                    List<TypedValue> tValueList = new List<TypedValue>();
                    if (string.IsNullOrEmpty(cadLayerName))
                    {
                        // The -4 codes wrap the layer-name tests in an OR group, so entities on
                        // the main layer or on any subtype layer pass the filter.
                        tValueList.Add(new TypedValue(-4, "<OR"));
                        tValueList.Add(new TypedValue((int)DxfCode.LayerName, "ESRI_" + szWebFeatureName));
                        ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers[szWebFeatureName].ESRI_Subtypes.Keys.ToList().ForEach(subLayer =>
                        {
                            string szSubLayerName = ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers[szWebFeatureName].ESRI_Subtypes[subLayer].SubtypeLayer;
                            tValueList.Add(new TypedValue((int)DxfCode.LayerName, szSubLayerName));
                        });
                        tValueList.Add(new TypedValue(-4, "OR>"));
                    }
                    else
                        tValueList.Add(new TypedValue((int)DxfCode.LayerName, cadLayerName));

                    SelectionFilter selFilter = new SelectionFilter(tValueList.ToArray());
                    selectionRes = Cad.Editor.GetSelection(new PromptSelectionOptions(), selFilter);
                }
                else
                {
                    selectionRes = Cad.Editor.GetSelection(new PromptSelectionOptions());
                    if (selectionRes.Status != PromptStatus.OK)
                        return 0;
                    if (!IsFoundAnyFeatures(selectionRes.Value))
                    {
                        CadConsole.WriteLine("\n" + L("No features found...."));
                        return 0;
                    }
                }

                if (selectionRes.Status != PromptStatus.OK || selectionRes.Value.Count == 0)
                    return 0;
                else
                    curSSet = selectionRes.Value;
            }
            else
            {
                if (!bIsGlobalIdentify)
                {
                    List<string> layerNameList = new List<string>();
                    layerNameList.Add("ESRI_" + szWebFeatureName);
                    ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers[szWebFeatureName].ESRI_Subtypes.Keys.ToList().ForEach(subLayer =>
                    {
                        string szSubLayerName = ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers[szWebFeatureName].ESRI_Subtypes[subLayer].SubtypeLayer;
                        layerNameList.Add(szSubLayerName);
                    });

                    using (Transaction trans = Cad.StartTransaction)
                    {
                        foreach (ObjectId entityId in selectionRes.Value.GetObjectIds())
                        {
                            Entity classEntity = trans.GetObject(entityId, OpenMode.ForRead) as Entity;
                            if (classEntity == null)
                                continue;

                            if (layerNameList.Contains(classEntity.Layer))
                                lstEntityIds.Add(entityId);
                        }
                        trans.Commit();
                    }
                    if (lstEntityIds.Count == 0)
                    {
                        Cad.Editor.SetImpliedSelection(new ObjectId[0]);
                        // After the implied selection is cleared, the recursive call takes the
                        // prompting branch; this call returns 0 whatever the recursion returned.
                        IdentifyFeature(false, szWebFeatureName);
                        return 0;
                    }
                    else
                        Cad.Editor.SetImpliedSelection(lstEntityIds.ToArray());

                    curSSet = SelectionSet.FromObjectIds(lstEntityIds.ToArray());

                }
                else
                {
                    if (!IsFoundAnyFeatures(selectionRes.Value))
                    {
                        CadConsole.WriteLine("\n" + L("No features found...."));
                        return 0;
                    }
                    curSSet = selectionRes.Value;
                }
            }

            AttributesEditor attributeEditor = new AttributesEditor(curSSet)
            {
                ShowInTaskbar = false,
            };
            new WindowInteropHelper(attributeEditor).Owner = Gssoft.Gscad.ApplicationServices.Core.Application.MainWindow.Handle;
            attributeEditor.ShowDialog();
            return 1;
        }

        /// <summary>
        /// True as soon as one selected entity sits on a layer whose name contains ESRI_; a null
        /// set or none found gives false.
        /// </summary>
        private static bool IsFoundAnyFeatures(SelectionSet selSet)
        {
            if (selSet == null)
                return false;

            using (Transaction acTrans = Cad.StartTransaction)
            {
                foreach (ObjectId entityId in selSet.GetObjectIds())
                {
                    Entity classEntity = acTrans.GetObject(entityId, OpenMode.ForRead) as Entity;
                    if (classEntity == null)
                        continue;

                    if (classEntity.Layer.Contains("ESRI_"))
                        return true;
                }
                acTrans.Commit();
            }
            return false;
        }
        /// <summary>
        /// Does nothing when the active drawing has no record. Otherwise the rectangle is drawn and
        /// the stored project area replaced by a new one built from the box.
        /// </summary>
        public static void SetProjectArea(BoundingBox bounding)
        {
            if (!ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
            {
                return;
            }
            RxUtils.GsDrawProjectArea(bounding.Pt3dLB, bounding.Pt3dRT);
            ArcGISInfoDic[CadDocument.FullPath].ProjectArea = new TransientProjectArea(bounding);
        }

        /// <summary>
        /// Zooms to the combined extents of the listed objects, taking each pair's first element as
        /// the id. Groups are expanded into their entities and, when subLayerName is given, only
        /// entities whose layer name equals it count. With no match the default extents are used
        /// unchanged.
        /// </summary>
        public static void ZoomToFeatureLayer(List<object[]> objLst, string subLayerName = null)
        {
            // The first entity's extents replace the default extents, which hold the origin.
            Extents3d geoExtent = new Extents3d();
            bool bHasExtents = false;

            using (Transaction trans = Cad.StartTransaction)
            {
                objLst.ForEach(objIdPair =>
                {
                    DBObject dpObjClass = trans.GetObject((ObjectId)objIdPair[0], OpenMode.ForRead);
                    Entity tempEntity = dpObjClass as Entity;
                    if (tempEntity != null)
                    {
                        if (string.IsNullOrEmpty(subLayerName) || tempEntity.Layer.Equals(subLayerName))
                        {
                            if (bHasExtents)
                                geoExtent.AddExtents(tempEntity.GeometricExtents);
                            else
                                geoExtent = tempEntity.GeometricExtents;
                            bHasExtents = true;
                        }
                    }
                    else
                    {
                        if (dpObjClass is Group)
                        {
                            Group groupItem = dpObjClass as Group;
                            foreach (ObjectId groupEntId in groupItem.GetAllEntityIds())
                            {
                                Entity groupEntity = trans.GetObject(groupEntId, OpenMode.ForRead) as Entity;
                                if (groupEntity == null)
                                    continue;

                                if (string.IsNullOrEmpty(subLayerName) || groupEntity.Layer.Equals(subLayerName))
                                {
                                    if (bHasExtents)
                                        geoExtent.AddExtents(groupEntity.GeometricExtents);
                                    else
                                        geoExtent = groupEntity.GeometricExtents;
                                    bHasExtents = true;
                                }
                            }
                        }
                    }
                });
                trans.Commit();
            }

            CadHelper.ZoomToView(new BoundingBox(geoExtent.MinPoint.X, geoExtent.MinPoint.Y, geoExtent.MaxPoint.X, geoExtent.MaxPoint.Y));
        }

        /// <summary>
        /// Entries are looked up by each member's Description and, for ESRI_ATTRIBUTES, also by
        /// ToString, so both must stay equal to the names already stored in drawings; at present
        /// every Description equals its member name.
        /// </summary>
        public enum ArcGISDicKey
        {
            [Description("ESRI_ATTRIBUTES")]
            ESRI_ATTRIBUTES = 0,
            [Description("ESRI_DOMAINS")]
            ESRI_DOMAINS = 1,
            [Description("ESRI_EXTENT")]
            ESRI_EXTENT = 2,
            [Description("ESRI_EXTENT_VISIBLE")]
            ESRI_EXTENT_VISIBLE = 3,
            [Description("ESRI_FEATURES")]
            ESRI_FEATURES = 4,
            [Description("ESRI_MAPLAYERS")]
            ESRI_MAPLAYERS = 5,
            [Description("ESRI_PRJ")]
            ESRI_PRJ = 6,
            [Description("ESRI_WEBFEATURELAYERS")]
            ESRI_WEBFEATURELAYERS = 7,
        }

        /// <summary>
        /// Result codes of DetectArcGISDictionary; None means every section that was present loaded
        /// without an exception.
        /// </summary>
        public enum DictionaryErrorCode
        {
            None = 0,
            NoDocumentNameExists = 1,
            NoExtentExists = 2,
            NoDomainsExists = 3,
            NoExtentVisibleExists = 4,
            NoDocumentFeatureExists = 5,
            NoMapImageryLayerExists = 6,
            NoPRJExists = 7,
            NoWebFeatureLayerExists = 8,
            InitExtentError = 9,
            InitDomainsError = 10,
            InitExtentVisibleError = 11,
            InitMapImageryLayerError = 12,
            InitDocumentFeatureLayerError = 13,
            InitPRJError = 14,
            InitWebFeatureLayerError = 15,
        }

        public enum TableHeaderFixed
        {
            EntityHandle = 0,
            EntityType = 1,
        }
    }
}
