using Gssoft.Gscad.DatabaseServices;

namespace ArcGIS.Common
{
    /// <summary>
    /// 在数据库模块中的事件
    /// </summary>
    public delegate void DataBaseEvent(object sender, ObjectEventArgs e);
}
