/*
 * Supplies the Firefox name prefix, legacy default port and Msghost major version that
 * NamedSharePort<T> reads by reflection. The version comes from the per-user registry entry and is
 * cached in a static field until Flush reads it again.
 */
using System;
using Microsoft.Win32;

namespace JalmeLio
{
    /// <summary>
    /// Firefox Msghost的配置信息（命名前缀、默认端口、版本），供共享内存保存和获取Port使用
    /// </summary>
    public struct FirefoxHost
    {
        /// <summary>
        /// 命名前缀
        /// </summary>
        public static string NamePrefix => "ELTAREN_FIREFOX";

        /// <summary>
        /// 默认端口(旧版)
        /// </summary>
        public static int DefaultPort => 9634;

        /// <summary>
        /// Cached major version; -1 means the registry has not been read yet.
        /// </summary>
        static int _hostVersion = -1;

        public static int HostVersion
        {
            get
            {
                //Msghost有多个版本，DLL要与Msghost的版本对应起来才能正常通讯
                if (_hostVersion <= 0)
                {
                    _hostVersion = int.Parse(GetHostVersion().Split('.')[0]);
                }
                return _hostVersion;
            }
        }

        /// <summary>
        /// 获取Uibot Firefox Host版本（从注册表）
        /// Firefox的Msghost有多个版本，DLL和相应的Msghost版本对应起来才能正常工作
        /// </summary>
        /// <returns>Firefox Msghost的版本信息，如：4.0.0.0</returns>
        static string GetHostVersion()
        {
            string fullVer = "0.0.0.0";

            //检查Firefox Browser对应的Uibot InPage Msghost版本
            try
            {
                RegistryKey regEltaRenMsgHost = Registry.CurrentUser.OpenSubKey(@"Software\Mozilla\NativeMessagingHosts\eltaren_msghost");
                if (regEltaRenMsgHost != null)
                {
                    object regVer = regEltaRenMsgHost.GetValue("version");
                    fullVer = regVer == null ? "1.0.0.0" : Convert.ToString(regVer);
                    regEltaRenMsgHost.Close();
                }
            }
            catch (Exception)
            { }

            return fullVer;
        }

        /// <summary>
        /// 刷新Hostversion的信息
        /// </summary>
        public static void Flush()
        {
            // Unlike the getter, this parses again whatever is cached, so a version change after
            // the first read is picked up.
            _hostVersion = int.Parse(GetHostVersion().Split('.')[0]);
        }
    }
}
