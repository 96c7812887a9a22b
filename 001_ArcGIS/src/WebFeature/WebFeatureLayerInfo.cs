/*
 * Describes one web feature layer placed in the drawing: its service identity and addresses,
 * capability values, object-ID field, raw drawing-info and types text, and CAD layer and block
 * names. It also holds the subtypes split out as sublayers. The constructor creates
 * ESRI_ATTRIBUTES, ESRI_Subtypes and OriginalIDs so they can be added to at once. ModifiedIDs is
 * not created there, so it starts null.
 */
using System;
using System.Collections.Generic;

namespace ArcGIS.WebFeature
{
    public class WebFeatureLayerInfo
    {
        /// <summary>
        /// ModifiedIDs is not created here and stays null until it is assigned.
        /// </summary>
        public WebFeatureLayerInfo()
        {
            ESRI_ATTRIBUTES = new Dictionary<string, object>();
            ESRI_Subtypes = new Dictionary<string, SubLayerInfo>();
            OriginalIDs = new List<object[]>();
        }
        public string LayerName { get; set; }              //在CAD图中定义的文件名称，CAD添加图层时的图层名称

        public string ServiceFullName { get; set; }     //服务名

        public string PortalItemId { get; set; }

        public string PortalURL { get; set; }           //服务url

        public string ConnectionURL { get; set; }

        public int Capabilities { get; set; }              //功能集（默认查询）

        public string FeatureType { get; set; }             //要素类型

        public string SubtypeField { get; set; }            //用于定位子类型图层的属性

        public string OID { get; set; }                     //要素类id字段

        /// <summary>
        /// Drawing info is kept as text, so it is stored as given and not as parsed renderer
        /// objects.
        /// </summary>
        public string SourceDrawingInfo { get; set; }

        public string SourceTypes { get; set; }

        public string BlockName { get; set; }               //把图层当作块写入时，块的名称

        public object CadLayerName { get; set; }            //CAD中的图层名称

        public bool QueryOnly { get; set; }                 //用于区分三种加载形式的标识

        public bool HasZ { get; set; }

        public bool HasM { get; set; }

        public bool HasCurves { get; set; }

        public int ServiceCapabilities { get; set; }

        public string DEFINITIONEXPRESSION { get; set; }


        #region 用于创建特征图层
        /// <summary>
        /// Maps an attribute code, as text, to its type name, for example "1" to "PointEAtt".
        /// </summary>
        public Dictionary<string, object> ESRI_ATTRIBUTES { get; set; }//属性号（TYPE值）对应类型，如 1,“PointEAtt”

        /// <summary>
        /// "BOUNDARY":
        ///  {  
        ///     SubtypeValue: "1",//[key]在矢量要素图层的featureClassDefinition中FieldName(SUBTYPE)的subtypes的[key]TypeCode
        ///     
        ///     SubtypeLayer: "0", //[key]在ESRI_Subtypes中作为key
        ///     
        ///     SubtypeFiledName: "TYPE", //subtypes中typeCode对应的类型 SubtypeFiledName
        ///     
        ///     FeatureQuery: "TYPE='1'", //SubtypeFieldName='SubtypeVa
        ///     
        ///     ESRI_Attributes: "1"//在矢量要素图层的featureClassDefinition中SUBTYPE对应的typeCode
        ///  }
        /// </summary>
        public Dictionary<string, SubLayerInfo> ESRI_Subtypes { get; set; }

        /// <summary>
        /// Null until it is assigned, because the constructor does not create it; check it before
        /// reading.
        /// </summary>
        public List<object> ModifiedIDs { get; set; }//ids更新后的

        /// <summary>
        /// Each entry is an object array holding the ID field name and an index, in the form {
        /// ObjectIdFieldName, index }.
        /// </summary>
        public List<object[]> OriginalIDs { get; set; }//ids更新前的 { ObjectIdFieldName, index }
        #endregion

        /// <summary>
        /// One subtype of the layer, held in ESRI_Subtypes under its name. FeatureQuery restricts
        /// queries to that subtype, for example TYPE='1', which joins the subtype field name and
        /// value.
        /// </summary>
        public class SubLayerInfo
        {
            /// <summary>
            /// Creates the attribute map so that each sublayer starts with an empty dictionary and
            /// never with null.
            /// </summary>
            public SubLayerInfo()
            {
                ESRI_ATTRIBUTES = new Dictionary<string, object>();
            }

            #region 用于创建特征图层
            public string SubtypeValue { get; set; }
            public string SubtypeLayer { get; set; }
            public Dictionary<string, object> ESRI_ATTRIBUTES { get; set; }
            public string FeatureQuery { get; set; }
            #endregion

            /// <summary>
            /// 子图层的附属属性，当子图层被添加到参考后可用
            /// </summary>
            public string BlockName { get; set; }               //把图层当作块写入时，块的名称

            public object CadLayerName { get; set; }            //CAD中的图层名称
        }
    }
}
