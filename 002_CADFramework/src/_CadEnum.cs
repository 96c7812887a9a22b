/*
 * Enums for application IDs, authorization states and drawing-frame insertion base points. kTrial
 * and kExpired take the values 1 and 2 implicitly.
 */
namespace CADFramework;

public enum ApplicationSoftID
{
    kInvalid = 0,
    kTemplate = 1, //测试用，适用任何软件
    kXClipClean = 45,
    kGoogleEarth = 46,
    kExpressTools = 47,
    kArcGIS = 48,
    kVehicleTracking = 49,
};

public enum ApplicationAuthorization
{
    kRegisterd = 0,
    kTrial,
    kExpired,
};

/// <summary>
/// 图框插入基点位置
/// </summary>
public enum DefBasePotMode
{
    Origin = 0, //原点
    LeftBottom = 1, //左下角
    Center = 2, //中心点
    SpecifyPot = 3 // 指定点
}
