/*
 * Base class for a plug-in's extension application. Initialize loads this assembly's settings
 * through Setting, checks authorization, and keeps the outcome in static fields that RunCommand
 * and L read. RunCommand runs a command only if initialization succeeded and authorization has not
 * expired, and it stops exceptions from escaping. L looks up translations in the assembly's
 * language table. Static fields belong to each closed generic type, so each TLocalSetting has its
 * own set.
 */
using System.Reflection;

namespace CADFramework
{
    using Gssoft.Gscad.DatabaseServices;
    using Gssoft.Gscad.Runtime;
    using System.Windows.Forms;
    using Gssoft.Gscad.Geometry;
    using System.Globalization;

    public abstract class RxEntryPoint<TLocalSetting> : IExtensionApplication where TLocalSetting : LocalSetting
    {
        public abstract Assembly assembly();

        public abstract ApplicationSoftID appId();

        public virtual void Initialize()
        {
            // Threads that don't set their own culture use the invariant culture, so number and
            // date formatting does not follow the OS locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

            //创建并初始化环境
            g_bInitialized = Setting.InitEnvironment<TLocalSetting>(assembly());
            //进行注册认证
            CacEncryption encryption = new CacEncryption(appId(), g_msgTrialing, g_msgExpired);
            //启动加密判断
            if (encryption is not null)
            {
                authorType = encryption.Authorization;
                switch (authorType)
                {
                    case ApplicationAuthorization.kTrial:
                        if (encryption.MessageTrialing.IsEmpty() is false)
                        {
                            CADFramework.CadConsole.WriteLine(encryption.MessageTrialing);
                        }
                        break;
                    case ApplicationAuthorization.kExpired:
                        if (encryption.MessageExpired.IsEmpty() is false)
                        {
                            CADFramework.CadConsole.WriteLine(encryption.MessageExpired);
                        }
                        // An expired license returns before localSetting and lanSetting are set. L
                        // then returns its input unchanged, and RunCommand refuses every command.
                        return;
                    default: break;
                }
            }
            // Both lookups find their key because InitEnvironment always stores an entry under
            // this assembly name; an entry of a different type becomes null through the as cast.
            localSetting = Setting.dictLocalSetting[assembly().GetName().Name] as TLocalSetting;
            lanSetting = Setting.dictLanSetting[assembly().GetName().Name];
        }

        public virtual void Terminate()
        {

        }

        //防止异常引起的崩溃；
        //在执行命令前 检查注册信息
        public static void RunCommand(CommandEntry command)
        {
            // g_bInitialized starts false, so a command run before Initialize, or after a failed
            // setup, only prints this message.
            if (g_bInitialized == false)
            {
                CADFramework.CadConsole.WriteLine("Fail to initialize environment, please contact the supplier of software!");
                return;
            }

            // authorType starts as kExpired, so commands stay blocked until Initialize has stored
            // a different result.
            if (authorType == ApplicationAuthorization.kExpired) 
            {
                CADFramework.CadConsole.WriteLine(g_msgExpired);
                return;
            }

            // All command exceptions are caught so a failing command cannot bring down the host
            // application; their message is written to the command line.
            try
            {
                // The int the command returns is not used.
                command();
            }
            catch (System.Exception ex)
            {
                CADFramework.CadConsole.WriteLine(ex.Message);
            }
        }

        public delegate int CommandEntry();

        public static string L(string szSrc)
        {
            if (lanSetting is null || lanSetting.TransTable is null)
            {
                return szSrc;
            }
            // A text missing from the table gives null and falls back to the source text.
            object strValue = lanSetting.TransTable[szSrc];
            if (strValue is null)
            {
                return szSrc;
            }
            return strValue.ToString();
        }

        static readonly string g_msgTrialing = "软件未注册，试用期部分功能将受到限制，请联系供应商购买授权。";
        static readonly string g_msgExpired = "软件未注册，试用期已过，请联系供应商购买授权。";

        static bool g_bInitialized = false;
        public static ApplicationAuthorization authorType = ApplicationAuthorization.kExpired;
        public static TLocalSetting localSetting = default(TLocalSetting);
        public static LanguageSetting lanSetting = null;
    }
}
