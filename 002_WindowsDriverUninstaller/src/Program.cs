/*
 * Picks a UI language from the language folders next to the executable, loads that language's
 * strings from its UIData.xml, runs startup checks, and then either shows the Main form or
 * relaunches itself from a temp copy. Main must set the thread culture before it builds Setting,
 * because Setting's constructor reads that culture to choose which UIData.xml to parse. With no
 * arguments, Main copies the installed folder under Program Files into the temp directory and
 * starts the copied program with "/Uninstall". With arguments, it asks for confirmation and runs
 * the Main form. A named mutex built from the executable's file name stops a second instance
 * before the checks, and the first instance releases it just before starting the copy.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Microsoft.VisualBasic;

using System.Collections;
using System.ServiceProcess;
using System.Xml;

using System.Security.Principal;

namespace WindowsDriverUninstaller
{
    static class Program
    {
        /// <summary>
        /// Kept in a static field so the named mutex lives as long as the process and keeps
        /// blocking a second instance. The first run lets go of it when it starts its temp copy.
        /// </summary>
        private static Mutex mutex;

        [STAThread]
        static void Main(string[] args)
        {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string InstDefaultDir = null;
            bool DipUILoaded = false;
            string LangStr = null;

            int LangCount = 0;

            // Language folders such as "ja" or "en" are expected directly under the executable's
            // directory, each holding its own UIData.xml.
            string StartupPath = Application.StartupPath;
            DipUILoaded = false;

            // The culture is captured before Main replaces it below. Its string form is the full
            // name, so "ja-JP" still matches the "ja" prefix test.
            Object uiCulture = Thread.CurrentThread.CurrentUICulture;


            if (args.Length == 0)
            {

                // The folders are probed in a fixed order, and each one found overwrites
                // InstDefaultDir, so the fallback is the last found in this order. For example, if
                // only "ja" and "fr" exist and the UI culture is "de-DE", no match sets
                // DipUILoaded, InstDefaultDir ends as "fr", and French is used.
                if (File.Exists(StartupPath + "\\th\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "th";
                    if (Convert.ToString(uiCulture).StartsWith("th"))
                    {
                        LangStr = "th";
                        DipUILoaded = true;
                    }
                }
                if (File.Exists(StartupPath + "\\ko\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "ko";
                    if (Convert.ToString(uiCulture).StartsWith("ko"))
                    {
                        LangStr = "ko";
                        DipUILoaded = true;
                    }
                }
                if (File.Exists(StartupPath + "\\zh-TW\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "zh-TW";
                    if (Convert.ToString(uiCulture).StartsWith("zh-TW"))
                    {
                        LangStr = "zh-TW";
                        DipUILoaded = true;
                    }
                }
                if (File.Exists(StartupPath + "\\zh-CN\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "zh-CN";
                    if (Convert.ToString(uiCulture).StartsWith("zh-CN"))
                    {
                        LangStr = "zh-CN";
                        DipUILoaded = true;
                    }
                }
                if (File.Exists(StartupPath + "\\ja\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "ja";
                    if (Convert.ToString(uiCulture).StartsWith("ja"))
                    {
                        LangStr = "ja";
                        DipUILoaded = true;
                    }
                }
                if (File.Exists(StartupPath + "\\ar\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "ar";
                    if (Convert.ToString(uiCulture).StartsWith("ar"))
                    {
                        LangStr = "ar";
                        DipUILoaded = true;
                    }
                }
                if (File.Exists(StartupPath + "\\pt\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "pt";
                    if (Convert.ToString(uiCulture).StartsWith("pt"))
                    {
                        LangStr = "pt";
                        DipUILoaded = true;
                    }
                }
                if (File.Exists(StartupPath + "\\es\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "es";
                    if (Convert.ToString(uiCulture).StartsWith("es"))
                    {
                        LangStr = "es";
                        DipUILoaded = true;
                    }
                }
                if (File.Exists(StartupPath + "\\de\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "de";
                    if (Convert.ToString(uiCulture).StartsWith("de"))
                    {
                        LangStr = "de";
                        DipUILoaded = true;
                    }
                }
                if (File.Exists(StartupPath + "\\it\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "it";
                    if (Convert.ToString(uiCulture).StartsWith("it"))
                    {
                        LangStr = "it";
                        DipUILoaded = true;
                    }
                }
                if (File.Exists(StartupPath + "\\fr\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "fr";
                    if (Convert.ToString(uiCulture).StartsWith("fr"))
                    {
                        LangStr = "fr";
                        DipUILoaded = true;
                    }
                }
                if (File.Exists(StartupPath + "\\en\\UIData.xml"))
                {
                    LangCount = LangCount + 1;
                    InstDefaultDir = "en";
                    if (Convert.ToString(uiCulture).StartsWith("en"))
                    {
                        LangStr = "en";
                        DipUILoaded = true;
                    }
                }

            }
            else
            {
                // Each argument resets InstDefaultDir to "en" before testing it. The temp relaunch
                // passes "/Uninstall", which becomes "Uninstall". Unless a folder of that name
                // holds UIData.xml, LangStr stays null and the fallback below picks "en".
                foreach (string strTemp in args)
                {
                    InstDefaultDir = "en";

                    string spec;

                    // Strips every slash, so "/ja" and "ja" both select the "ja" folder.
                    spec = strTemp.Replace("/", "");

                    if (File.Exists(StartupPath + "\\" + spec + "\\UIData.xml"))
                    {
                        LangCount = LangCount + 1;
                        InstDefaultDir = spec;
                        LangStr = spec;
                        DipUILoaded = true;
                    }
                }
            }

            // No folder matched the culture or an argument, so the last candidate recorded above
            // is used instead. If nothing was recorded there is no string table to read, hence the
            // fixed English text.
            if (DipUILoaded == false)
            {
                if (InstDefaultDir != null)
                {
                    LangStr = InstDefaultDir;
                }
                else
                {
                    MessageBox.Show("Could not find UIData.xml", "Windows Driver Uninstaller", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    return;
                }
            }

            // CreateSpecificCulture turns a neutral name into a specific one, e.g. "ja" becomes
            // "ja-JP". Setting then maps that name back to a folder by prefix.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(LangStr);
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;


            // Setting reads CurrentUICulture in its constructor, so it has to be created after the
            // two assignments above.
            Setting SettingOpObj = new Setting();

            var strError = SettingOpObj.Error;
            var strTitle = SettingOpObj.Title;
            var strMessage = SettingOpObj.Message;
            var strCopyFolder = SettingOpObj.CopyFolder;
            
            // Read now for the version check that follows the mutex test.
            OperatingSystem OSInfo = Environment.OSVersion;


            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Sets the principal policy so that CurrentPrincipal, read next, is a
            // WindowsPrincipal. The cast and the administrator check below depend on that.
            System.Threading.Thread.GetDomain().SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            WindowsPrincipal user = (WindowsPrincipal)System.Threading.Thread.CurrentPrincipal;
            string assemblyLocation = Application.ExecutablePath;
            string assemblyName = Path.GetFileName(assemblyLocation);
            // The mutex name is the executable's file name without its extension, so "Tool.exe"
            // gives "Tool", and a copy with the same file name contends for the same mutex.
            string mutexName = Path.ChangeExtension(assemblyName, null);

            mutex = new Mutex(false, mutexName);
            // A zero timeout makes WaitOne return at once. False means another process holds the
            // mutex, and this instance exits without any message.
            if (!mutex.WaitOne(0, false))
            {
                return;
            }

            // Rejects every version below 5.1, meaning any major version under 5 and 5.0 itself,
            // with ErrorSt2.
            if ((OSInfo.Version.Major < 5) || ((OSInfo.Version.Major == 5) && (OSInfo.Version.Minor == 0)))
            {
                // Arabic messages add RtlReading so the box lays out right to left. Each message
                // in this method follows the same pattern.
                if (LangStr.StartsWith("ar"))
                {
                    MessageBox.Show(strError[2], strTitle[0], MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                }
                else
                {
                    MessageBox.Show(strError[2], strTitle[0], MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }
                return;
            }

            // Non-administrators get ErrorSt0 and the program exits.
            if (!user.IsInRole(WindowsBuiltInRole.Administrator))
            {
                if (LangStr.StartsWith("ar"))
                {
                    MessageBox.Show(strError[0], strTitle[0], MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                }
                else
                {
                    MessageBox.Show(strError[0], strTitle[0], MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }
                return;
            }


            // Any "@" anywhere in the executable's full path stops the program with ErrorSt3.
            if (assemblyLocation.IndexOf("@") >= 0)
            {
                if (LangStr.StartsWith("ar"))
                {
                    MessageBox.Show(strError[3], strTitle[0], MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                }
                else
                {
                    MessageBox.Show(strError[3], strTitle[0], MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }
                return;
            }
            else
            {
                
                DialogResult r1;

                string programFilesPath, tmpPath, designatedPath, installedPath;
                
                // An argument means this run is a relaunch or was started with a language switch.
                // The user confirms with MessageSt0, and choosing Cancel simply ends Main.
                if (args.Length != 0)
                {
                    // This test compares exactly rather than by prefix. LangStr holds the folder
                    // name taken from the argument, or "en".
                    if (LangStr == "ar")
                    {
                        r1 = MessageBox.Show(strMessage[0], strTitle[0], MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                    }
                    else
                    {
                        r1 = MessageBox.Show(strMessage[0], strTitle[0], MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                    }

                    if (r1 == DialogResult.OK)
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new Main());
                    }
                }
                else
                {

                    // CopyFolder is used by position. Entry 0 is the installed folder under
                    // Program Files, entry 1 is the target folder under temp, and entry 2 is the
                    // program to start, relative to temp.
                    tmpPath = Path.GetTempPath();

                    programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);


                    designatedPath = Path.Combine(tmpPath, strCopyFolder[1]);


                    // When the machine-level PROCESSOR_ARCHITECTURE is set and is anything other
                    // than "x86", such as "AMD64", the 32-bit Program Files folder is used as the
                    // source instead.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        string tmpEnv = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);
                        if ((tmpEnv != null) && (tmpEnv != "x86"))
                        {
                            programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                        }
                    }

                    installedPath = Path.Combine(programFilesPath, strCopyFolder[0]);

                    // CreateDirectory does nothing if the folder already exists, so repeated runs
                    // reuse the same temp folder.
                    System.IO.Directory.CreateDirectory(designatedPath);
                    // Existing files are overwritten. A copy failure is swallowed, and the start
                    // below is still attempted; a start that fails shows ErrorSt1.
                    try { Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(installedPath, designatedPath ,true); }
                    catch {}

                    
                    // Started with "/Uninstall" and with the temp directory as its working
                    // directory. This run then ends, leaving the copy to take the argument branch.
                    String tmpProgramPath = Path.Combine(tmpPath, strCopyFolder[2]);

                    try
                    {
                        Process p = new Process();
                        p.StartInfo.FileName = tmpProgramPath;
                        p.StartInfo.Arguments = "/Uninstall";
                        p.StartInfo.WorkingDirectory = tmpPath;
                        // The copy has the same file name and so the same mutex, which this run
                        // lets go of before the copy asks for it.
                        mutex.ReleaseMutex();
                        p.Start();
                    }
                    catch
                    {
                        // ErrorSt1 is shown when the mutex release or the process start throws.
                        if (LangStr.StartsWith("ar"))
                        {
                            MessageBox.Show(strError[1], strTitle[0], MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                        }
                        else
                        {
                            MessageBox.Show(strError[1], strTitle[0], MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                        }
                    }

                }


            }
        }
    }

    /// <summary>
    /// Holds every localized string array for one language, each loaded once in the constructor
    /// from that language's UIData.xml.
    /// </summary>
    public class Setting
    {
        private int _language;
        /// <summary>
        /// The position of each entry matches a _language value set in the constructor. Index 0 is
        /// "en", the default for any unmatched culture.
        /// </summary>
        private string[] LanguageSpec = { "en", "fr", "it", "de", "es", "pt", "ar", "ja", "zh-CN", "ko", "th", "zh-TW" };

        private string[] _Title;
        private string[] _Top;
        private string[] _InfoFile;
        private string[] _DelFile;
        private string[] _DelFolder;
        private string[] _CpyFolder;
        private string[] _Message;
        private string[] _Error;

        /// <summary>
        /// Maps the current UI culture's name to an index into LanguageSpec by prefix. For example,
        /// "fr-CA" gives 1 and "zh-TW" gives 11, while an unmatched name such as "en-US" or "ru-RU"
        /// gives 0.
        /// </summary>
        public Setting()
        {
            string cultureName = Convert.ToString(Thread.CurrentThread.CurrentUICulture);

            if (cultureName.StartsWith("fr"))
            {
                _language = 1;
            }
            else if (cultureName.StartsWith("it"))
            {
                _language = 2;
            }
            else if (cultureName.StartsWith("de"))
            {
                _language = 3;
            }
            else if (cultureName.StartsWith("es"))
            {
                _language = 4;
            }
            else if (cultureName.StartsWith("pt"))
            {
                _language = 5;
            }
            else if (cultureName.StartsWith("ar"))
            {
                _language = 6;
            }
            else if (cultureName.StartsWith("ja"))
            {
                _language = 7;
            }
            else if (cultureName.StartsWith("zh-CN"))
            {
                _language = 8;
            }
            else if (cultureName.StartsWith("ko"))
            {
                _language = 9;
            }
            else if (cultureName.StartsWith("th"))
            {
                _language = 10;
            }
            else if (cultureName.StartsWith("zh-TW"))
            {
                _language = 11;
            }
            else
            {
                _language = 0;
            }

            // Each call opens and scans the whole file again, so the file is read eight times. If
            // the file is missing, every array stays null.
            _Title = UIStRead("DipTitle");
            _Top = UIStRead("Top");
            _InfoFile = UIStRead("InformationFile");
            _DelFile = UIStRead("DeleteFile");
            _DelFolder = UIStRead("DeleteFolder");
            _CpyFolder = UIStRead("CopyFolder");
            _Message = UIStRead("MessageSt");
            _Error = UIStRead("ErrorSt");

        }

        public string[] Title
        {
            get
            {
                return _Title;
            }
        }
        public string[] Top
        {
            get
            {
                return _Top;
            }
        }
        public string[] InformationFile
        {
            get
            {
                return _InfoFile;
            }
        }
        public string[] DeleteFile
        {
            get
            {
                return _DelFile;
            }
        }
        public string[] DeleteFolder
        {
            get
            {
                return _DelFolder;
            }
        }
        public string[] CopyFolder
        {
            get
            {
                return _CpyFolder;
            }
        }
        public string[] Message
        {
            get
            {
                return _Message;
            }
        }
        public string[] Error
        {
            get
            {
                return _Error;
            }
        }

        /// <summary>
        /// Collects the text of the elements named TagName0, TagName1, and so on, in sequence. For
        /// ErrorSt, the elements ErrorSt0 "a" and ErrorSt1 "b" give {"a", "b"}. Returns null when
        /// the file is missing, and an empty array when no matching element exists.
        /// </summary>
        private string[] UIStRead(string TagName)
        {
            ArrayList retval = new ArrayList();
            int n = 0;

            string StartupPath = Application.StartupPath;
            // The folder comes from the language index chosen in the constructor, not from the
            // folder Main picked. The two agree only when the culture's prefix maps back to the
            // same name.
            string strUIData = Path.Combine(StartupPath, LanguageSpec[_language] + "\\UIData.xml");

            if (!File.Exists(strUIData))
            {
                return null;
            }


            XmlTextReader r = new XmlTextReader(strUIData);
            // With no resolver, references to external DTDs or entities are not fetched while
            // reading.
            r.XmlResolver = null;
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element)
                {
                    // Meeting the group element restarts the list, so if the tag appears more than
                    // once, the last occurrence wins.
                    if (r.LocalName.Equals(TagName))
                    {
                        retval = new ArrayList();
                        n = 0;
                        continue;
                    }

                    // Numbered elements match anywhere after the group element, not only inside
                    // it. The counter only advances on a match, so a gap ends collection: if
                    // ErrorSt2 is missing, ErrorSt3 is never read.
                    if (r.LocalName.Equals(TagName + n))
                    {
                        // ReadString returns the element's text content and moves the reader past
                        // it.
                        string st = r.ReadString();
                        retval.Add(st);
                        ++n;
                    }
                }
            }
            r.Close();
            return (string[])retval.ToArray(typeof(string));
        }

    }
}
