/*
 * Holds the settings for the Chrome message host and reads the extension's major version from the
 * current user's Chrome extension registry keys, fetching it once and caching it in HostVersion.
 */
using System;
using Microsoft.Win32;

namespace JalmeLio
{
    /// <summary>
    /// Chrome Msghost的配置信息（命名前缀、默认端口、版本），供共享内存保存和获取Port使用
    /// </summary>
    public struct ChromeHost
    {
        /// <summary>
        /// 命名前缀
        /// </summary>
        public static string NamePrefix => "ELTAREN_CHROME";

        /// <summary>
        /// 默认端口(旧版)
        /// </summary>
        public static int DefaultPort => 9633;

        static int _hostVersion = -1;

        public static int HostVersion
        {
            get
            {
                if (_hostVersion <= 0)
                {
                    _hostVersion = int.Parse(GetHostVersion().Split('.')[0]);
                }
                return _hostVersion;
            }
        }

        /// <summary>
        /// The version that Chrome registers for the extension, under its current id or else its
        /// former one; "0.0.0.0" when neither is there.
        /// </summary>
        static string GetHostVersion()
        {
            string fullVer = "0.0.0.0";
            try
            {
                RegistryKey regExtension = Registry.CurrentUser.OpenSubKey(@"Software\Google\Chrome\Extensions\nbacobmbjgnmmdangdadkbjiabhamnco");
                if (regExtension == null)
                {
                    // The throw moves control into the catch, which tries the former id, and any
                    // other exception from this lookup does the same.
                    throw new Exception("No new version");
                }
                fullVer = regExtension.GetValue("version") as string;
            }
            catch (Exception)
            {
                RegistryKey regFormer = Registry.CurrentUser.OpenSubKey(@"Software\Google\Chrome\Extensions\dcpbjfdnadeepmhmbbdifjnfhgaaiini");
                if (regFormer != null)
                {
                    fullVer = regFormer.GetValue("version") as string;
                }
            }
            return fullVer;
        }
    }
}
