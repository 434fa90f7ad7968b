/*
 * Shows message boxes, a text input box, file and folder pickers and notifications, and runs an
 * external browser process for forms described by a UI file. The interface carries a fixed COM
 * GUID. Each picker runs its Windows Forms dialog on a new thread that the caller joins, so the
 * call blocks until the user answers. The result comes back through a local variable that the
 * thread's lambda captures. The file pickers share one filter check that either returns a filter
 * string or throws, and each picker then falls back to a localized all-files filter. UDFDialog
 * passes data to the browser through a JSON file: it writes the file, waits for the process to
 * exit, reads the file back and deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Collections.Generic;

namespace DialogPlugin
{
    /// <summary>
    /// The GuidAttribute fixes this interface's COM identity, so changing it gives the interface a
    /// different identity for any COM client.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("B9888D7B-4F88-41DA-BD25-3D8E9CF39908")]
    public interface Dialog_Interface
    {
        int MsgBox(string strText, string strTitle, int iStyle, int iStyleIco, int iTimeOut);
        string InputBox(string strText, string strTitle, string strDefault, bool bNumberOnly);
        string OpenFile(string strPath, string strFilter, string strTitle);
        object OpenFiles(string strPath, string strFilter, string strTitle);
        string SaveFile(string strPath, string strFilter, string strTitle);
        string SelectFolder(string strPath, string strText);
        int Notify(string strText, string strTitle, int iIcon);
        JObject UDFDialog(string strTitle, string dictUIFilePath, string sDefaultJson, string optionArgs="");
    }

    // 插件类，实现 Dialog_Interface 接口
    public class DialogImplement : Dialog_Interface
    {
        /// <summary>
        /// This is the upper bound on UDFDialog's title length in characters; a longer title
        /// throws.
        /// </summary>
        const int nTitleLength = 50;

        /// <summary>
        /// iStyle 1 to 5 maps to YesNo, AbortRetryIgnore, YesNoCancel, RetryCancel and OKCancel,
        /// and iStyleIco 1 to 4 maps to Asterisk, Question, Exclamation and Hand. Any other code
        /// falls back to OK with no icon. The return value is the DialogResult cast to int, for
        /// example 6 for Yes and 2 for Cancel. iTimeOut is in milliseconds.
        /// </summary>
        public int MsgBox(string strText, string strTitle = "EltaRen", int iStyle = 0, int iStyleIco = 0, int iTimeOut = 0)
        {
            // Only negative timeouts are rejected; zero means no timer is started below.
            if (iTimeOut < 0)
            {
                throw new Exception(EltaRen.API.GetString("Dialog/InvalidArgument"));
            }

            MessageBoxButtons _style = MessageBoxButtons.OK;
            switch (iStyle)
            {
                case 1: _style = MessageBoxButtons.YesNo; break;
                case 2: _style = MessageBoxButtons.AbortRetryIgnore; break;
                case 3: _style = MessageBoxButtons.YesNoCancel; break;
                case 4: _style = MessageBoxButtons.RetryCancel; break;
                case 5: _style = MessageBoxButtons.OKCancel; break;
                default: break;
            }
            MessageBoxIcon _style_ico = MessageBoxIcon.None;
            switch (iStyleIco)
            {
                case 1: _style_ico = MessageBoxIcon.Asterisk; break;
                case 2: _style_ico = MessageBoxIcon.Question; break;
                case 3: _style_ico = MessageBoxIcon.Exclamation; break;
                case 4: _style_ico = MessageBoxIcon.Hand; break;
                default: break;
            }
            // 父窗口
            Form fParent = new Form
            {
                DesktopLocation = new System.Drawing.Point(0, 0),
                Location = new System.Drawing.Point(0, 0),
                TopMost = true,
                FormBorderStyle = FormBorderStyle.None,
                Size = new System.Drawing.Size(0, 0),
                Opacity = 0d,
                Width = 1,
                Height = 1,
                ShowInTaskbar = false
            };
            // The owner form is invisible, top-most, 1x1 and kept off the taskbar, so the box
            // opens above other windows. TopMost is set again when the form is shown, and the form
            // is activated.
            fParent.Shown += new EventHandler(delegate (object o, EventArgs e)
            {
                fParent.Activate();
                fParent.TopMost = true;
            });

            if (iTimeOut > 0)
            {
                // Creating fParent installed the Windows Forms synchronization context on this
                // thread. The continuation therefore closes the message box and its owner on this
                // thread, which ends the message box.
                Task.Delay(TimeSpan.FromMilliseconds(iTimeOut)).ContinueWith((t) =>
                {
                    foreach (Form owned in fParent.OwnedForms) owned.Close();
                    fParent.Close();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            fParent.Show();
            var nResult = MessageBox.Show(fParent, strText, strTitle, _style, _style_ico);
            // The owner is closed after the box returns, whether the user answered or the timer
            // fired.
            fParent.Close();
            return (int)nResult;
        }

        /// <summary>
        /// Blank title and default handling happens inside ShowInputBox. The result is the typed
        /// text on confirm and null on cancel, because the dialog thread overwrites strResult. The
        /// new thread gives Application.Run a thread without a message loop, and Join keeps the
        /// caller blocked until the box closes.
        /// </summary>
        public string InputBox(string strText = "", string strTitle = "EltaRen", string strDefault = "", bool bNumberOnly = false)
        {
            string strResult = "";
            Thread thdDialog = new Thread(() =>
            {
                strResult = InputBoxDialog.ShowInputBox(strText, strTitle, strDefault, bNumberOnly);
            });
            thdDialog.Start();
            thdDialog.Join();
            return strResult;
        }

        /// <summary>
        /// Common file dialogs need a single-threaded apartment, so the dialog runs on a new STA
        /// thread that is joined before returning. The method returns the chosen path, or "" when
        /// the user cancels. strPath only sets the starting folder.
        /// </summary>
        public string OpenFile(string strPath = null, string strFilter = "All files|*.*", string strTitle = "EltaRen")
        {
            string strResult = "";
            Thread thdDialog = new Thread(() =>
            {
                OpenFileDialog OpenFileDialog1 = new OpenFileDialog();
                OpenFileDialog1.Title = strTitle;
                // An invalid filter makes IsOpenFileRightfulFilter throw, and the catch
                // substitutes the localized all-files filter instead of failing the call.
                try
                {
                    OpenFileDialog1.Filter = IsOpenFileRightfulFilter(strFilter);
                }
                catch
                {
                    OpenFileDialog1.Filter = EltaRen.API.GetString("Dialog/FileFilter/FormatErrAllFiles");
                }
                OpenFileDialog1.InitialDirectory = strPath;
                OpenFileDialog1.Multiselect = false;
                if (OpenFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    strResult = OpenFileDialog1.FileName;
                }
            });
            thdDialog.SetApartmentState(ApartmentState.STA);
            thdDialog.Start();
            thdDialog.Join();
            return strResult;
        }

        /// <summary>
        /// Checks a filter made of description|pattern pairs and returns the filter to use,
        /// throwing on malformed input. The part count after splitting on '|' must be even. Each
        /// pattern part must be non-empty, and each of its ';'-separated entries must be "*" or
        /// "*." followed by 1 to 256 letters and digits or by "*". For example, "Text|*.txt;*.log"
        /// passes, while "Text|*.tar.gz", "Text|txt" and a plain "Text" all throw.
        /// </summary>
        private string IsOpenFileRightfulFilter(string strFilter) 
        {
            // A null or blank filter is not an error; it yields the localized all-files filter.
            if (string.IsNullOrWhiteSpace(strFilter))
            {
                return EltaRen.API.GetString("Dialog/FileFilter/AllFiles");
            }

            string[] strArr = strFilter.Split('|');
            string strRegex = @"^\*\.([A-Za-z0-9]{1,256}|\*)$";
            bool isMatch = false;
            if (strArr.Length % 2 == 0)
            {
                for (int i = 0; i < strArr.Length; i++)
                {
                    // Even indexes are descriptions and are not checked; only the patterns at odd
                    // indexes are validated.
                    if (i % 2 != 0)
                    {
                        if (!string.IsNullOrEmpty(strArr[i]))
                        {
                            string[] strs = strArr[i].Split(';');
                            foreach (string s in strs)
                            {
                                // isMatch is reset for each entry, so one bad entry fails the
                                // whole filter even when the others match.
                                isMatch = false;
                                if (!s.Equals("*"))
                                {
                                    MatchCollection matches = Regex.Matches(s, strRegex);
                                    foreach (Match ma in matches)
                                    {
                                        if (ma.Success)
                                        {
                                            isMatch = true;
                                            break;
                                        }
                                    }

                                    if (!isMatch)
                                    {
                                        throw new Exception(EltaRen.API.GetString("Dialog/FileFilter/InvalidFileFilterFormat"));
                                    }
                                }
                            }
                        }
                        else
                        {
                            throw new Exception(EltaRen.API.GetString("Dialog/FileFilter/InvalidFileFilterFormat"));
                        }
                    }
                }
            }
            else
            {
                throw new Exception(EltaRen.API.GetString("Dialog/FileFilter/InvalidFileFilterFormat"));
            }


            StringBuilder strFormat = new StringBuilder();
            string strDbc = ToDBC(strFilter);
            if (!strDbc.Contains("|"))
            {
                if (strDbc.Contains("*") && strDbc.Contains("."))
                {
                    string[] strParts = strDbc.Split('.');
                    if (strParts.Length == 2)
                    {
                        return strFormat.Append(string.Format(EltaRen.API.GetString("Dialog/FileFilter/UnknowFormat"), strParts[1])).ToString();
                    }
                }
                return strFormat.Append(EltaRen.API.GetString("Dialog/FileFilter/FormatErrAllFiles")).ToString();
            }
            else
            {
                // The parts are counted on the folded copy, but the caller's original string is
                // what gets returned, with "|*.*" appended when that count is odd.
                List<string> filterList = strDbc.Split('|').ToList();
                strFormat.Append(strFilter);
                if (filterList.Count % 2 != 0)
                {
                    strFormat.Append("|*.*");
                }
                return strFormat.ToString();
            }
        }

        /// <summary>
        /// Folds full-width characters to their ASCII forms. The ideographic space U+3000 (12288)
        /// becomes a normal space. U+FF01 to U+FF5E (65281 to 65374) are shifted down by 65248 onto
        /// '!' through '~'; for example, the full-width bar 65372 becomes '|' (124). All other
        /// characters are kept.
        /// </summary>
        private string ToDBC(string input)
        {
            char[] c = input.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] == 12288)
                {
                    c[i] = (char)32;
                    continue;
                }
                if (c[i] > 65280 && c[i] < 65375)
                    c[i] = (char)(c[i] - 65248);
            }
            return new string(c);
        }

        /// <summary>
        /// Works like OpenFile with multiselect on, but returns the selected paths serialized as a
        /// JSON array string, or "[]" when the user cancels. The object return type still carries a
        /// string.
        /// </summary>
        public object OpenFiles(string strPath = null, string strFilter = "All files|*.*", string strTitle = "EltaRen")
        {
            string[] strResult = new string[0];
            Thread thdDialog = new Thread(() =>
            {
                OpenFileDialog OpenFileDialog1 = new OpenFileDialog();
                OpenFileDialog1.Title = strTitle;
                // Uses the same filter fallback as OpenFile.
                try
                {
                    OpenFileDialog1.Filter = IsOpenFileRightfulFilter(strFilter);
                }
                catch
                {
                    OpenFileDialog1.Filter = EltaRen.API.GetString("Dialog/FileFilter/FormatErrAllFiles");
                }
                OpenFileDialog1.InitialDirectory = strPath;
                OpenFileDialog1.Multiselect = true;
                if (OpenFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    strResult = OpenFileDialog1.FileNames;
                }
            });
            thdDialog.SetApartmentState(ApartmentState.STA);
            thdDialog.Start();
            thdDialog.Join();
            return JsonConvert.SerializeObject(strResult);
        }

        /// <summary>
        /// Uses the same STA thread and filter fallback as OpenFile. Returns the chosen save path,
        /// or "" on cancel.
        /// </summary>
        public string SaveFile(string strPath = null, string strFilter = "All files|*.*", string strTitle = "EltaRen")
        {
            string strResult = "";
            Thread thdSaveFile = new Thread(() =>
            {
                SaveFileDialog SaveFileDialog1 = new SaveFileDialog();
                SaveFileDialog1.Title = strTitle;
                try
                {
                    SaveFileDialog1.Filter = IsOpenFileRightfulFilter(strFilter);
                }
                catch
                {
                    SaveFileDialog1.Filter = EltaRen.API.GetString("Dialog/FileFilter/FormatErrAllFiles");
                }
                SaveFileDialog1.InitialDirectory = strPath;
                if (SaveFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    strResult = SaveFileDialog1.FileName;
                }
            });
            thdSaveFile.SetApartmentState(ApartmentState.STA);
            thdSaveFile.Start();
            thdSaveFile.Join();
            return strResult;
        }

        /// <summary>
        /// Runs a folder browser rooted at My Computer on an STA thread, preselects strPath and
        /// shows strText as its description. Returns the chosen folder, or "" on cancel. The using
        /// block disposes the dialog on that thread.
        /// </summary>
        public string SelectFolder(string strPath = null, string strText = null)
        {
            string strResult = "";
            Thread thdDialog = new Thread(() =>
            {
                using (FolderBrowserDialog folderBrowserDlg = new FolderBrowserDialog())
                {
                    folderBrowserDlg.RootFolder = Environment.SpecialFolder.MyComputer;
                    folderBrowserDlg.Description = strText;
                    folderBrowserDlg.SelectedPath = strPath;
                    if (folderBrowserDlg.ShowDialog() == DialogResult.OK)
                    {
                        strResult = folderBrowserDlg.SelectedPath;
                    }
                }

            });
            thdDialog.SetApartmentState(ApartmentState.STA);
            thdDialog.Start();
            thdDialog.Join();
            return strResult;
        }

        /// <summary>
        /// Passes the notification to the host as a script statement instead of showing it here,
        /// and returns the host's result code. Uri.EscapeDataString percent-encodes text and title,
        /// so quotes in them reach the single-quoted literals only as escapes; the statement wraps
        /// each in BasicLib.UrlDecode. A null title becomes an empty string, and a null text makes
        /// EscapeDataString throw.
        /// </summary>
        public int Notify(string strText, string strTitle = "EltaRen", int iIcon = 0)
        {
            return EltaRen.API.ExecuteStatement($"BasicLib.Notify(BasicLib.UrlDecode('{Uri.EscapeDataString(strText)}'),BasicLib.UrlDecode('{Uri.EscapeDataString(strTitle ?? "")}'),{iIcon})");
        }








        /// <summary>
        /// 调用UI自定义插件的接口
        /// </summary>
        /// <param name="strTitle">标题名称</param>
        /// <param name="dictUIFilePath">UI描述json文件的路径</param>
        /// <param name="sDefaultJson">默认的json数据</param>
        /// <param name="optionArgs">预留参数</param>
        /// <returns></returns>
        public JObject UDFDialog(string strTitle, string dictUIFilePath, string sDefaultJson, string optionArgs = "")
        {
            // nTimeout is kept in milliseconds, and 0 means no timeout.
            int nTimeout = 0;
            int nStatus = -1;
            bool bInterruptTimeout = false;
            JObject jret = null;
            string sJsonContext = "";
            // These defaults apply when optionArgs leaves out a key or does not parse as a JSON
            // object.
            string sTimoutClick = "ok";     // ok  cancel
            string sLang = EltaRen.API.GetString("Dialog/LanguageType");//"Chinese","English"


            // The millisecond timestamp gives each call its own exchange file name under the
            // application's browser folder.
            string strsTime = System.DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            string strJsonPath = AppDomain.CurrentDomain.BaseDirectory + "browser\\UDFD_" + strsTime + ".json";
            string strBrowserPath = AppDomain.CurrentDomain.BaseDirectory + "browser\\eltarenBrowser.exe";

            //============= 构造参数

            if (strTitle == null || dictUIFilePath == null || sDefaultJson == null || sTimoutClick == null)
            {
                // A null title, UI path or default JSON returns null instead of throwing; empty
                // values throw below.
                return null;
            }

            if (string.IsNullOrEmpty(dictUIFilePath))
            {
                throw new Exception(EltaRen.API.GetString("Dialog/FormIsEmpty"));
            }

            if (string.IsNullOrEmpty(sDefaultJson))
            {
                throw new Exception(EltaRen.API.GetString("Dialog/DefaultIsEmpty"));
            }

            // Only existence is checked here; this method does not parse the UI description file
            // but passes its path to the browser.
            if (!File.Exists(dictUIFilePath))
            {
                throw new Exception(EltaRen.API.GetString("Dialog/PathNotExists"));
            }

            //{"iTimeout":10,"strTimoutClick":"ok","bInterruptTimeout":true}
            JObject joptargs = null;
            try
            {
                // Parse failures are swallowed, including one for the default empty string, and
                // every option then keeps its default.
                joptargs = JObject.Parse(optionArgs);
            }
            catch (Exception )
            {
            }

            if (joptargs != null)
            {

                JToken jvalue = joptargs.GetValue("iTimeout");
                if (jvalue != null)
                {
                    if (jvalue.Type != JTokenType.Integer)
                    {
                        throw new Exception(EltaRen.API.GetString("Dialog/InvalidArgument"));
                    }

                    // Appending "000" to the digits multiplies by 1000 as text. For example, 10
                    // becomes "10000", while 2147484 becomes "2147484000", which exceeds
                    // Int32.MaxValue (2147483647) and throws.
                    try
                    {
                        //校验秒数换算成毫秒后不超出int范围
                        System.Convert.ToInt32(jvalue.ToString() + "000");
                    }
                    catch (Exception)
                    {
                        throw new Exception(EltaRen.API.GetString("Dialog/StringToInt32Failed"));
                    }

                    // For example, 10 seconds gives 10000 ms. A negative count passes this step
                    // and is rejected after the options block.
                    nTimeout = jvalue.ToObject<int>() * 1000;
                }

                // The key is spelled as shown and its value must be a JSON string.
                jvalue = joptargs.GetValue("strTimoutClick");
                if (jvalue != null)
                {
                    if (jvalue.Type != JTokenType.String)
                    {
                        throw new Exception(EltaRen.API.GetString("Dialog/InvalidArgument"));
                    }
                    sTimoutClick = jvalue.ToObject<string>();
                }

                jvalue = joptargs.GetValue("bInterruptTimeout");
                if (jvalue != null)
                {
                    if (jvalue.Type != JTokenType.Boolean)
                    {
                        throw new Exception(EltaRen.API.GetString("Dialog/InvalidArgument"));
                    }
                    bInterruptTimeout = jvalue.ToObject<bool>();
                }

            }



            if (nTimeout < 0)
            {
                throw new Exception(EltaRen.API.GetString("Dialog/InvalidArgument"));
            }

            // Only "ok" or "cancel" are accepted, and the comparison is case-sensitive.
            if (sTimoutClick != "ok" && sTimoutClick != "cancel")
            {
                throw new Exception(EltaRen.API.GetString("Dialog/InvalidArgument"));
            }

            if (strTitle.Length > nTitleLength)
            {
                throw new Exception(EltaRen.API.GetString("Dialog/TitleNameLengthErr"));
            }


            JObject jParsed = null;
            try
            {
                // The default JSON must be a JSON object; an array or scalar makes JObject.Parse
                // throw, and the exception reaches the caller.
                jParsed = JObject.Parse(sDefaultJson);
            }
            catch (Exception exx)
            {
                throw exx;
            }
            

            
            
            // This config goes to the browser: title, UI file path, default values as a nested
            // object, timeout in milliseconds, the timeout action and the interrupt flag.
            JObject joarg = new JObject();
            joarg.Add("title",strTitle);
            joarg.Add("jsonFilePath", dictUIFilePath);
            joarg.Add("defaultValue", jParsed);
            joarg.Add("timeout", nTimeout);
            joarg.Add("timoutClick", sTimoutClick);     // ok  cancel
            joarg.Add("interrupt", bInterruptTimeout);
            
            try
            {
                // The file is written before the launch because the browser receives only its
                // path, through --jsonConfigPath.
                File.WriteAllText(strJsonPath, joarg.ToString());
            }
            catch (Exception exx)
            {
                throw exx;
            }
            
            
            
            
            // Starts the browser and blocks until it exits; the --lang value is the localized
            // "Dialog/LanguageType" string.
            Process p = new Process
            {
                StartInfo =
                {
                    FileName = strBrowserPath,
                    UseShellExecute = true,
                    Arguments = "--jsonConfigPath=\"" + strJsonPath + "\"" + " --lang=" + sLang,
                    CreateNoWindow = false,
                    // Normal / Hidden / Minimized / Maximized
                    WindowStyle = ProcessWindowStyle.Normal
                }
            };
            p.Start();
            p.WaitForExit();
            nStatus = p.ExitCode;
            p.Close();

            // Any nonzero exit code throws, with the code appended to the localized message, and
            // the exchange file is left in place.
            if (nStatus != 0)
            {
                throw new Exception(string.Format("{0}{1}", EltaRen.API.GetString("Dialog/UDFDialogExitErr"), nStatus));
            }

            try
            {
                // The same file is read back after the process exits, so the returned object is
                // whatever the file holds then. If the browser left it unchanged, that is the
                // config written above.
                sJsonContext = File.ReadAllText(strJsonPath, Encoding.UTF8);
            }
            catch (Exception exx)
            {
                throw exx;
            }

            try
            {
                jParsed = JObject.Parse(sJsonContext);
                jret = jParsed;

                // The file is deleted only after its content parses; a parse failure reports
                // InvalidJsonData and leaves the file on disk.
                File.Delete(strJsonPath);
            }
            catch (Exception)
            {
                throw new Exception(EltaRen.API.GetString("Dialog/InvalidJsonData"));
            }

            return jret;
        }

    }

}
