/*
 * Runs as an installer custom action that gates, finishes and cleans up a setup. Install checks
 * that a named process is not running and that a USB device with given vendor and product IDs is
 * present, retrying once after three seconds. It then looks for a matching driver package in
 * pnputil's Media list and force-deletes it by its oemN.inf name. Commit starts SetupApp.exe from
 * the install folder, or deletes the working folders when that file is absent, while Rollback and
 * Uninstall delete the absolute working folder. Every user-facing message is chosen by system
 * locale and shown through one message box helper.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace SetupClass
{
    /// <summary>
    /// RunInstaller(true) lets the install tooling find this class and call its Install, Commit,
    /// Rollback and Uninstall overrides during setup.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Writes the system default locale name, such as "zh-TW", into lpLocaleName and returns
        /// its length including the terminator, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetSystemDefaultLocaleName(
            System.Text.StringBuilder lpLocaleName,
            int cchLocaleName);

        /// <summary>
        /// Turns off System32 redirection for the calling thread of a 32-bit process and stores the
        /// previous state in ptr, which must later be passed to Wow64RevertWow64FsRedirection.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref nint ptr);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(nint ptr);

        /// <summary>
        /// Used as the caption of every box shown by ShowMessage and written to the debug log at
        /// the start of Install.
        /// </summary>
        private string m_strMsiVerNo  = "Alririo Setup Class v251218";

        // 自定义变量从这里插入==========================================
        private bool m_bDebug   = false;  // 发布的时候要设置为 false！！！！
        private string m_strDir1 = "AppDriver\\";
        /// <summary>
        /// Absolute path, deleted in Commit when SetupApp.exe is missing and on every Rollback and
        /// Uninstall.
        /// </summary>
        private string m_strDir2 = "C:\\norteBexMsi\\";
        // 自定义变量从这里插入==========================================

        public Installer1()
        {
            // InitializeComponent creates the components container that Dispose later releases.
            InitializeComponent();
        }

        /// <summary>
        /// Maps the system default locale to a message language: 1 for zh-TW, zh-HK and zh-MO, 2
        /// for en-US, en-GB and en-AU, and 0 for anything else. A failed lookup keeps the
        /// placeholder "Chinese", which matches nothing, so it also gives 0. For example, en-CA
        /// gives 0, so callers show their bilingual default text.
        /// </summary>
        public static int IsTraditionalChineseSystem()  // 0：默认，1：中文繁体，2：英文
        {
            // 85 matches LOCALE_NAME_MAX_LENGTH, the longest locale name the API writes,
            // terminator included.
            int iBufSize = 85;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(iBufSize);
            int iRet = GetSystemDefaultLocaleName(sb, iBufSize);
            string locale = "Chinese";
            if (iRet > 0)
            {
                locale = sb.ToString();
            }
            int iTraditionalChinese = 0;
            if ((locale == "zh-TW") || (locale == "zh-HK") || (locale == "zh-MO"))
            {
                iTraditionalChinese = 1;
            }
            else if ((locale == "en-US") || (locale == "en-GB") || (locale == "en-AU"))
            {
                iTraditionalChinese = 2;
            }
            return iTraditionalChinese;
        }

        /// <summary>
        /// strInfo is the pnputil text before "nortebex.inf", so the last "oem" in it begins that
        /// entry's published name. For example, "...Published Name: oem12.inf\r\nOriginal Name: "
        /// gives "oem12.inf". strInfo must contain "oem" followed by ".inf", or Substring throws.
        /// </summary>
        private string GetDriverPubName(string strInfo)
        {
            int lastIndex = strInfo.LastIndexOf("oem");
            string oemstr = strInfo.Substring(lastIndex);
            Console.WriteLine(oemstr);

            int iEnd = oemstr.LastIndexOf(".inf");
            string strPubName = oemstr.Substring(0, iEnd + 4);
            Console.WriteLine("==================");
            Console.WriteLine(strPubName);
            Console.WriteLine("==================");

            return strPubName;
        }

        private void DeleteByPubName(string strPubName)
        {
            // Only names of the form oem<digits>.inf, in any letter case, reach the pnputil
            // command line. Anything else, such as "oem12.inf " with a trailing space or a name
            // carrying extra arguments, returns without running anything.
            if (!Regex.IsMatch(strPubName, @"^oem\d+\.inf$", RegexOptions.IgnoreCase))
            {
                return;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = "pnputil.exe",
                Arguments = " /delete-driver " + strPubName + " /force ",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas",
            };

            // Standard output is read to the end before WaitForExit, because waiting first could
            // stall once pnputil fills the redirected pipe. The output is only logged, and the
            // exit code is not checked.
            using (Process process = new Process())
            {
                process.StartInfo = startInfo;

                // 启动进程
                process.Start();

                // 读取输出
                string output = process.StandardOutput.ReadToEnd();
                // 等待进程结束
                process.WaitForExit();

                Console.WriteLine("pnputil show:");
                Console.WriteLine(output);
            }
        }

        private void ShowMessage(string strMsg)
        {
            Debug.WriteLine(strMsg);
            // DefaultDesktopOnly shows the box on the active desktop. The call blocks until OK is
            // pressed, which pauses whichever install phase called it.
            MessageBox.Show(strMsg,
                m_strMsiVerNo,
                MessageBoxButtons.OK,
                MessageBoxIcon.Asterisk,
                MessageBoxDefaultButton.Button1,
                MessageBoxOptions.DefaultDesktopOnly);
        }

        /// <summary>
        /// Recursively deletes strPath and everything in it, and does nothing when the folder is
        /// missing. Exceptions from Directory.Delete, such as a file in use, propagate because
        /// nothing here catches them.
        /// </summary>
        private void DeleteManyFiles(string strPath)
        {
            if (Directory.Exists(strPath))
            {
                Directory.Delete(strPath, true);
                Debug.WriteLine("DeleteManyFiles...");
            }
        }

        /// <summary>
        /// Queries WMI Win32_USBHub and returns true at the first DeviceID that contains the vendor
        /// ID and either product ID, ignoring case; for example, "USB\VID_2109&amp;PID_5631\X"
        /// matches. Any WMI failure is shown to the user and yields false, which Install treats the
        /// same as a missing device.
        /// </summary>
        private bool CheckDevInsert()
        {
            bool bExist = false;
            try
            {
                using var usbs = new ManagementObjectSearcher("Select * From Win32_USBHub");
                using var data = usbs.Get();
                string strVID = "VID_2109";
                string strPID = "PID_3631";
                string strPID2 = "PID_5631";
                Debug.WriteLine("----------GetUsbDev----------");
                foreach (ManagementBaseObject item in data)
                {
                    var deviceID = item.GetPropertyValue("DeviceID").ToString();
                    Debug.WriteLine(deviceID);
                    if (deviceID.ToUpper().Contains(strVID.ToUpper()) &&
                        (deviceID.ToUpper().Contains(strPID.ToUpper()) ||
                         deviceID.ToUpper().Contains(strPID2.ToUpper())))
                    {
                        bExist = true;
                        break;
                    }
                }
                Debug.WriteLine("-----------------------------");
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
            return bExist;
        }

        /// <summary>
        /// Returns the targetdir parameter without its last character. For "C:\App\\" (two trailing
        /// backslashes) it returns "C:\App\". Commit joins that result directly with "SetupApp.exe"
        /// and the relative working folder, so the remaining text must end with a separator.
        /// </summary>
        private string GetUserSetupPath()
        {
            // targetdir must be present and non-empty, because a null value makes GetBytes throw
            // and an empty one makes Remove throw.
            var param = Context.Parameters["targetdir"];
            Debug.WriteLine(param);

            // 将目录编码为utf8格式
            byte[] btParam = System.Text.Encoding.UTF8.GetBytes(param);
            // A UTF-8 encode and decode gives back the same text for any well-formed string, so
            // strParam equals param.
            string strParam = System.Text.Encoding.UTF8.GetString(btParam);
            Debug.WriteLine(strParam);
            //去除最后一个字符
            string exePath = strParam.Remove(strParam.Length - 1);
            Debug.WriteLine(exePath);
            return exePath;
        }

        /// <summary>
        /// Starts strPath and closes the Process handle at once without waiting, so the launched
        /// program keeps running on its own. Launch errors are shown in a message box and
        /// swallowed, so Commit continues either way.
        /// </summary>
        private void StartSetupApp(string strPath)
        {
            Debug.WriteLine("StartSetupApp");
            // 以管理员身份运行一个EXE
            try
            {
                Debug.WriteLine("StartSetupApp begin...");
                Process process = new Process
                {
                    StartInfo =
                    {
                        FileName = strPath,
                        Verb = "runas",
                        CreateNoWindow = true,         //不启动该对话框 
                        UseShellExecute = false        //不启动操作系统外壳程序进行进程启动
                    }
                };
                //启动应用程序
                process.Start();
                //过程执行后显式关闭过程资源 
                process.Close();
                Debug.WriteLine("StartSetupApp end...");
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
        }

        /// <summary>
        /// Lists Media-class driver packages with pnputil and returns true when the output contains
        /// the keyword file name. strInfo then holds all output before that keyword for
        /// GetDriverPubName to parse; when false is returned, strInfo stays "".
        /// </summary>
        private bool CheckDriver(out string strInfo)
        {
            IntPtr Wow64Value = IntPtr.Zero;
            // Redirection is off only while Start resolves pnputil.exe, so a 32-bit installer
            // process runs the native System32 copy; it is reverted right after Start.
            Wow64DisableWow64FsRedirection(ref Wow64Value);
            strInfo = "";
            var startInfo = new ProcessStartInfo
            {
                FileName = "pnputil.exe",
                Arguments = " /enum-drivers /class \"Media\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas",
            };

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;

                // 启动进程
                process.Start();
                Wow64RevertWow64FsRedirection(Wow64Value);

                // 读取输出
                string output = process.StandardOutput.ReadToEnd();
                // 等待进程结束
                process.WaitForExit();

                // 输出结果
                Console.WriteLine("pnputil 输出:");
                Console.WriteLine(output);


                string keyword = "nortebex.inf";
                int index = output.IndexOf(keyword);

                if (index != -1)
                {
                    string substring = output.Substring(index + keyword.Length);

                    // These labels match pnputil's Chinese-language output, so on other display
                    // languages index stays -1 and no version is printed. The version text goes
                    // only to the console and does not affect the result.
                    string substring_banbenhao = "驱动程序版本:";
                    string substring_qmz = "签名者姓名:";

                    strInfo = output.Substring(0, index);

                    {
                        //获取字符串“驱动程序版本：”起始位置
                        index = substring.IndexOf(substring_banbenhao);
                        int start_qmz = substring.IndexOf(substring_qmz);

                        if (index != -1)
                        {
                            //当前版本
                            Console.WriteLine(substring.Substring(index + substring_banbenhao.Length).Substring(5, start_qmz - index - substring_qmz.Length - 8));
                        }
                    }

                    Console.WriteLine(substring);

                    return true;
                }
                else
                {
                    Console.WriteLine("Keyword not found.");
                    return false;
                }
            }
        }

        /// <summary>
        /// Strips any extension first, so "App.exe" and "App" both look up processes named App. A
        /// blank name throws ArgumentException, while a failed lookup is logged and reported as not
        /// running.
        /// </summary>
        private bool IsProcessRunning(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
            {
                throw new ArgumentException("process cannt NULL", nameof(processName));
            }

            processName = System.IO.Path.GetFileNameWithoutExtension(processName);

            try
            {
                Process[] processes = Process.GetProcessesByName(processName);
                return processes.Length > 0;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("check pross " + processName + " fail: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Kills every process with the given name and blocks until each one exits. A failure on
        /// one process is logged, and the remaining processes are still tried.
        /// </summary>
        public static void KillProcessByName(string processName)
        {
            //无需添加.exe,命令行taskkill也只需要进程名称

            // 1. 根据进程名称查找进程
            var processesByName = Process.GetProcessesByName(processName);

            foreach (var process in processesByName)
            {
                try
                {
                    // 输出找到的进程信息
                    Console.WriteLine($"正在终止进程: {process.ProcessName} (ID: {process.Id})");

                    // 2. 终止进程
                    process.Kill();

                    // 3. 等待进程退出（阻塞当前线程）
                    process.WaitForExit();
                    Console.WriteLine($"进程 {process.ProcessName} 已终止");
                }
                catch (Exception ex)
                {
                    // 处理可能的异常（例如权限不足、进程已退出等）
                    Console.WriteLine($"终止进程失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns whether strPath exists as a file. When it does not, shows a failure message
        /// naming the path: Chinese and English by default, traditional Chinese for locale 1 and
        /// English only for locale 2.
        /// </summary>
        private bool CheckFileIsExist(string strPath)
        {
            //.bat文件、.exe文件等路径
            if (!System.IO.File.Exists(strPath))
            {
                string strShowKey = "安装失败！文件不存在！\n(Install Failed! " + strPath + " not exist!)";
                int iLocaleId = IsTraditionalChineseSystem();
                if (iLocaleId == 1)
                {
                    strShowKey = "安裝失敗！文件不存在！\n(Install Failed! " + strPath + " not exist!)";
                }
                else if (iLocaleId == 2)
                {
                    strShowKey = "Install Failed! " + strPath + " not exist!";
                }

                ShowMessage(strShowKey);
                return false;
            }
            return true;
        }

        // Override the 'Install' method of Installer class
        public override void Install(System.Collections.IDictionary savedState)
        {
            string strTip = "Install...";
            // With m_bDebug set, each phase announces itself in a message box; otherwise the phase
            // name goes only to the debug log.
            if (m_bDebug)
            {
                MessageBox.Show(strTip);
            }
            else
            {
                Debug.WriteLine(strTip);
            }
            Debug.WriteLine(m_strMsiVerNo);

            // Any exception thrown after this point fails the install phase, and the installer
            // then calls Rollback, which here deletes only m_strDir2.
            base.Install(savedState);

            // 自定义函数从这里插入==========================================
            string strInfo = "";

            // The name is matched without an extension. If such a process is running, the user is
            // told and the install is aborted with InstallException.
            if (IsProcessRunning("Alririo"))
            {
                string strShowKey = "请先关闭程序再进行安装！(Please close Alririo installation!)";
                int iLocaleId = IsTraditionalChineseSystem();
                if (iLocaleId == 1)
                {
                    strShowKey = "請先關閉程序再進行安裝！(Please close PrivMeeting installation!)";
                }
                else if (iLocaleId == 2)
                {
                    strShowKey = "Please close PrivMeeting installation!";
                }

                ShowMessage(strShowKey);
                throw new InstallException(strShowKey);
            }

            // The device is checked twice. After the first miss the user is asked to plug it in,
            // and a second miss aborts the install with the message carried only by the exception.
            if (!CheckDevInsert())
            {
                //耳機插回去再繼續安裝
                string strShowKey = "安装前请插入耳机！(Please insert headphone before install!)";
                int iLocaleId = IsTraditionalChineseSystem();
                if (iLocaleId == 1)
                {
                    strShowKey = "安裝前請插入耳機！(Please insert headphone before install!)";
                }
                else if (iLocaleId == 2)
                {
                    strShowKey = "Please insert headphone before install!";
                }
                ShowMessage(strShowKey);
                // The 3000 ms wait begins only after OK is pressed, because ShowMessage blocks.
                System.Threading.Thread.Sleep(3000);
                if (!CheckDevInsert())
                {
                    strShowKey = "安装失败！未插入耳机！(Install failed, no headphone inserted!)";
                    if (iLocaleId == 1)
                    {
                        strShowKey = "安裝失敗！未插入耳機！(Install failed, no headphone inserted!)";
                    }
                    else if (iLocaleId == 2)
                    {
                        strShowKey = "Install failed, no headphone inserted!";
                    }
                    throw new InstallException(strShowKey);
                }
            }

            // A listed package matching the keyword is force-removed by its published name. If
            // none is listed, nothing is deleted and the install continues.
            if (CheckDriver(out strInfo))
            {
                var strPubName = GetDriverPubName(strInfo);
                if (!string.IsNullOrEmpty(strPubName))
                {
                    DeleteByPubName(strPubName);
                }
            }
            // 自定义函数从这里插入==========================================
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            string strTip = "Commit...";
            if (m_bDebug)
            {
                MessageBox.Show(strTip);
            }
            else
            {
                Debug.WriteLine(strTip);
            }

            // 自定义函数从这里插入==========================================
            bool bStartApp = false;
            // SetupApp.exe is looked for in the install folder. If it is absent, the user is told
            // and both working folders are deleted instead of starting it. m_strDir1 is relative
            // to the install folder.
            string strSetupPath = GetUserSetupPath();
            // Relies on strSetupPath ending with a separator, as GetUserSetupPath leaves it,
            // because the file name is appended directly.
            string strEXEPath = strSetupPath + "SetupApp.exe";
            //安装完毕后去启动exe文件
            if (CheckFileIsExist(strEXEPath))
            {
                StartSetupApp(strEXEPath);
                bStartApp = true;
            }
            // bStartApp is true whenever the file existed and StartSetupApp was called, even if
            // the launch then failed inside StartSetupApp.
            if (!bStartApp)
            {
                DeleteManyFiles(strSetupPath + m_strDir1);
                DeleteManyFiles(m_strDir2);
            }
            // 自定义函数从这里插入==========================================

            Debug.WriteLine("OutCommitTime=>" + DateTime.Now.ToString());
            // base.Commit runs last, after the launch or the cleanup.
            base.Commit(savedState);
        }

        // Override the 'Rollback' method of Installer class
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            // Rollback and Uninstall delete only the absolute working folder; the install-folder
            // subfolder named by m_strDir1 is deleted only in Commit.
            string strTip = "Rollback...";
            if (m_bDebug)
            {
                MessageBox.Show(strTip);
            }
            else
            {
                Debug.WriteLine(strTip);
            }
            // 自定义函数从这里插入==========================================
            DeleteManyFiles(m_strDir2);
            // 自定义函数从这里插入==========================================
            base.Rollback(savedState);
        }

        // Override the 'Uninstall' method of Installer class
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            string strTip = "Uninstall...";
            if (m_bDebug)
            {
                MessageBox.Show(strTip);
            }
            else
            {
                Debug.WriteLine(strTip);
            }
            // 自定义函数从这里插入==========================================
            DeleteManyFiles(m_strDir2);
            // 自定义函数从这里插入==========================================
            base.Uninstall(savedState);
        }

        /// <summary>
        /// When called with disposing true, releases the container created by InitializeComponent,
        /// then lets the base class release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
