/*
 * Holds process-wide updater settings and the lists of files and folders to skip when updating or
 * backing up. It also builds a Basic authentication header value. CommonConst fields are plain
 * mutable statics with no locking. Sets is a single instance created lazily, whose lists only the
 * first Init call fills from Setting entries.
 */
using updater.Files;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Updater
{
    public static class CommonConst
    {
        // 执行程序临时目录 用于无权限目录程序  FM_APPDIR_TEMP
        public static string Host_Exec_Path;

        // 备份目录
        public static string Backup_File_Path;

        // 下载URL
        public static string DOWNLOAD_URL;

        // 应用文件名称
        public static string Host_Name_Full_Path;

        // 版本信息
        public static string VERSION;

        public static string KILL_EXE_FILES;

        public static string WORKER_TYPE;
        public static string APP_KEY;

        public static string Temp_Path = Path.GetTempPath();
        /// <summary>
        /// Joins the temp directory with the literal folder name {app}. Nothing here replaces the
        /// braces.
        /// </summary>
        public static string Temp_APP_Path = Path.Combine(Path.GetTempPath(), @"{app}");


        public static string Backup_File_Directory = @"backup_autoupdate_directory";

        public static bool CURRENT_IS_TEMP = false;

        public static bool IS_ENABL_LOG = false;

        public static string Channel_Log = string.Empty;




        public static bool Is_Updater = false;






    }
    /// <summary>
    /// 用于配置默认。
    /// <para>
    ///  * ＜忽略更新的文件＞<f>忽略+</f>
    ///  <br>*＜忽略更新的文件夹＞<f>忽略+</f></br>
    ///  <br>*＜无需备份文件＞<f>No备份+</f></br>
    ///   <br />*＜无需备份文件夹＞<f>No备份+</f>
    /// </para>
    /// </summary>
    public class Sets
    {

        private Sets()
        {

            this.IgnoreFiles = new List<string>();
            this.IgnoreDiretorys = new List<string>();

        }

        private static Sets sets;
        private static readonly object _async_lock = new object();
        /// <summary>
        /// Creates the instance on first read. The second null check inside the lock stops two
        /// threads that both saw null from each building an instance.
        /// </summary>
        public static Sets Current
        {
            get
            {
                // 对象锁
                if (sets == null)
                {
                    lock (_async_lock)
                    {
                        //双检查 *
                        if (sets == null)
                        {
                            sets = new Sets();
                        }
                    }
                }
                return sets;
            }
        }
        private static bool _init = false;
        private static readonly object _async_init = new object();
        /// <summary>
        /// Filters the list once per process. Later calls return early, even if the first call got
        /// a null or empty list. ParentKey 00001 selects file entries and 00002 folder entries, and
        /// DictType chooses between ignore and NoBackup. With a null or empty list, both ignore
        /// lists stay empty from the constructor and both NoBackUp lists stay null.
        /// </summary>
        public void Init(List<Setting> lst)
        {
            if (_init)
            {
                return;
            }

            lock (_async_init)
            {
                if (_init) return;
                if (lst != null && lst.Count > 0)
                {
                    this.IgnoreFiles = lst.Where(o => o.ParentKey == "00001" & o.DictType == "ignore").Select(o => o.Value).ToList();
                    this.IgnoreDiretorys = lst.Where(o => o.ParentKey == "00002" & o.DictType == "ignore").Select(o => o.Value).ToList();
                    this.NoBackUpFiles = lst.Where(o => o.ParentKey == "00001" & o.DictType == "NoBackup").Select(o => o.Value).ToList();
                    this.NoBackUpDiretorys = lst.Where(o => o.ParentKey == "00002" & o.DictType == "NoBackup").Select(o => o.Value).ToList();
                }
                // This line runs only while _init is false, so the toggle always sets it to true.
                _init = !_init;
            }

        }
        /// <summary>
        /// 需忽略更新的文件
        /// </summary>
        public List<string> IgnoreFiles { get; set; }
        /// <summary>
        /// 需忽略更新的文件夹
        /// </summary>
        public List<string> IgnoreDiretorys { get; set; }
        /// <summary>
        /// 无需备份文件
        /// </summary>
        public List<string> NoBackUpFiles { get; set; }
        /// <summary>
        /// 无需备份文件夹
        /// </summary>
        public List<string> NoBackUpDiretorys { get; set; }
    }
    public class BasicAuthentication
    {
        private string Username { get; }
        private string Password { get; }

        public BasicAuthentication(string username, string password)
        {
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Encodes "user:password" as ASCII, then as Base64. Example: a and b give "a:b", which
        /// encodes to YTpi, so the result is "Basic YTpi".
        /// </summary>
        public override string ToString()
        {
            string base64String = Convert.ToBase64String(Encoding.ASCII.GetBytes(Username + ":" + Password));
            return "Basic " + base64String;
        }
    }
}
