namespace ArcGIS.DocumentFeature
{
    /// <summary>
    /// One feature class kept in the drawing under ESRI_FEATURES. DetectArcGISDictionary fills the
    /// properties by name from the entries of its dictionary, so each takes whatever its entry
    /// holds: one value, a List&lt;object&gt;, a Dictionary&lt;string, object&gt; or null.
    /// </summary>
    public class DocumentFeatureInformation
    {
        public string DocFeatureName { get; set; }      //ESRI_FEATURES中的名称

        public object FeatureType { get; set; }         //要素类型

        public object FeatureQuery { get; set; }        //选择该要素类实体的条件

        public object ESRI_ATTRIBUTES { get; set; }     //属性号对应类型
    }
}
