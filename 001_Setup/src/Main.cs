/*
 * Performs a silent installation driven by the settings read from Setup.xml. The form is created
 * minimized and kept out of the taskbar, and its Load handler does all the work before queuing
 * Application.Exit. Load first works out the Program Files root (the x86 folder on 64-bit Windows)
 * and the common Start Menu Programs folder. It then creates the install folders and Start Menu
 * subfolders, copies files, creates shortcuts and writes an uninstall registry key, in that order.
 * The helpers read those two root paths from fields, so Main_Load must set them before calling any
 * helper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;

using System.IO;
using System.Runtime.InteropServices;

using IWshRuntimeLibrary;

using Microsoft.Win32;

namespace Setup
{
    public partial class Main : Form
    {
        //Windowsのスタートメニュー表示
        private const int CSIDL_COMMON_PROGRAMS = 0x0017;

        /// <summary>
        /// Field initializers run before the constructor body, so Setup.xml is parsed as soon as
        /// the form is created; each property is null when the file is missing.
        /// </summary>
        private Settings appSettings = new Settings();
        private BackgroundWorker Main_BGW;

        /// <summary>
        /// Copies of the Settings arrays, filled in Main_Load; FromCopyFileSt and ToCopyFileSt are
        /// paired by index, and ShortcutSt mixes folder entries with name/target pairs.
        /// </summary>
        private string[] TitleSt;
        private string[] MakeFolderSt;
        private string[] FromCopyFileSt;
        private string[] ToCopyFileSt;
        private string[] ShortcutSt;
        private string[] RegistorySt;

        /// <summary>
        /// Root for every relative install path in the settings; it becomes the ProgramFilesX86
        /// folder on 64-bit systems.
        /// </summary>
        private string ProgramFilePath;
        /// <summary>
        /// All-users Start Menu Programs folder, used as the root for shortcut files and their
        /// subfolders.
        /// </summary>
        private string StartMenuProgramsPath;

        private string AppPath;
     
        public Main()
        {
            InitializeComponent();

            // Starting minimized and out of the taskbar keeps the form out of sight while
            // Main_Load runs the installation.
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
        }

        private void Main_Load(object sender, EventArgs e)
        {
            //プログラムファイルのパス取得
            ProgramFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // On 64-bit Windows, installs go under the 32-bit Program Files folder instead.
            if (Is64bitOS())
            {
                ProgramFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            }
            //プログラム＞スタートメニュープログラムのパスを取得
            StartMenuProgramsPath = getSpecialPath(CSIDL_COMMON_PROGRAMS);

            //実行パスの取得
            AppPath = System.Windows.Forms.Application.StartupPath; 

            //タイトル設定
            TitleSt = appSettings.Title;            
            //インストール設定
            MakeFolderSt = appSettings.MakeFolder;
            FromCopyFileSt = appSettings.FromCopyFile;
            ToCopyFileSt = appSettings.ToCopyFile;
            ShortcutSt = appSettings.Shortcut;
            RegistorySt = appSettings.RegistoryInfo;

            bool flg;
            //インストール先フォルダ作成
            for (int i = 0; i < MakeFolderSt.Length; i++)
            {
                // Directory.CreateDirectory builds every missing level, so an entry like Tool\Data
                // creates both Tool and Data under the install root.
                flg = MakeFolder(Path.Combine(ProgramFilePath, MakeFolderSt[i]));                
            }
            //ショートカット設定からStartMenuProgramsへのフォルダ作成
            for (int i = 0; i < ShortcutSt.Length; i++)
            {
                // Entries beginning with a backslash name Start Menu subfolders; the backslash is
                // stripped because Path.Combine would otherwise treat the entry as rooted and drop
                // the Start Menu prefix.
                if (ShortcutSt[i].StartsWith("\\"))
                {
                    flg = MakeFolder(Path.Combine(StartMenuProgramsPath, ShortcutSt[i].Remove(0, 1)));
                }
            }

            //ファイルコピー処理
            for (int i = 0; i < FromCopyFileSt.Length; i++)
			{
                // The source is relative to this executable's folder, and the destination entry at
                // the same index names a folder, to which the source file name is appended; From
                // bin\a.dll with To Tool gives install root\Tool\a.dll.
                string FromCopyPath = Path.Combine(AppPath, FromCopyFileSt[i]);
                string ToCopyPath = Path.Combine(ProgramFilePath, ToCopyFileSt[i]);
                ToCopyPath = Path.Combine(ToCopyPath, Path.GetFileName(FromCopyPath));

                // Copy overwrites an existing file, and the attribute reset runs only when the
                // copy succeeded.
                flg = CopyFile(FromCopyPath, ToCopyPath);

                if (flg) { ReadOnlyOFF(ToCopyPath); }
            }
            
            // Non-folder entries come in pairs: i++ takes the shortcut name and the loop increment
            // skips past the target. {"\Tool", "Tool\App", "Tool\app.exe"} makes Start
            // Menu\Tool\App.lnk pointing at install root\Tool\app.exe.
            for (int i = 0; i < ShortcutSt.Length; i++)
            {
                if (!ShortcutSt[i].StartsWith("\\"))
                {

                    string ShortcutFile = Path.Combine(StartMenuProgramsPath , ShortcutSt[i++]);
                    string LinkPath = Path.Combine(ProgramFilePath, ShortcutSt[i]);

                    
                    flg = MakeShortcut(ShortcutFile, LinkPath);

                    // MakeShortcut appends .lnk itself, so the same suffix is added here to reach
                    // the saved file.
                    if (flg) { ReadOnlyOFF(ShortcutFile + ".lnk"); }
                }
            }

            //レジストリ書き込み
            flg = AddRegistry();

            //アプリケーション終了
            BeginInvoke(new MethodInvoker(Application.Exit));
        }

        #region 機能メソッド

        /// <summary>
        /// 指定された文字列でフォルダを作成する
        /// </summary>
        /// <param name="FolderPath">フォルダ作成先.階層まで再帰的に作成される</param>
        private bool MakeFolder(string FolderPath)
        {
            // Any exception, such as an invalid path or denied access, is turned into a false
            // result.
            try
            {
                System.IO.Directory.CreateDirectory(FolderPath); 
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// ファイルコピー処理
        /// </summary>
        /// <param name="FromCopyPath">コピー元パス</param>
        /// <param name="ToCopyPath">コピー先パス</param>
        private bool CopyFile(string FromCopyPath, string ToCopyPath)
        {            
            try
            {
                // Passing true allows overwriting an existing destination; a missing destination
                // folder or a locked file makes Copy throw, which becomes false.
                System.IO.File.Copy(FromCopyPath, ToCopyPath, true);                
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 指定したファイルのReadOnly属性を削除
        /// </summary>
        private void ReadOnlyOFF(string FilePath)
        {
            try
            {
                // Setting Normal replaces all attributes, clearing read-only along with any
                // others; any error here is ignored.
                System.IO.File.SetAttributes(FilePath, System.IO.FileAttributes.Normal);
            }
            catch
            {            
            }
        }

        /// <summary>
        /// ショートカット作成
        /// </summary>
        private bool MakeShortcut(string ShortcutFile, string LinkPath)
        {
            // LinkPath may carry extra parts separated by ;;;. The last part is taken as arguments
            // unless it contains .exe, and the other parts are rejoined with a single ; into the
            // target. app.exe;;;-s gives target app.exe with arguments -s, while a.exe;;;b.exe
            // gives target a.exe;b.exe with no arguments.
            string[] sep = { ";;;" };
            string[] LinkParts = LinkPath.Split(sep, StringSplitOptions.None);

            string targetPath = LinkParts[0];
            string LinkArguments = null;

            string Shortcutpath = ShortcutFile + ".lnk";

            if (LinkParts.Length > 1)
            {
                // w is 1 when the last part has been taken as arguments, so the join loop stops
                // before that part.
                int w = 0;
                if(LinkParts[LinkParts.Length - 1].IndexOf(".exe")  < 0)
                {
                    LinkArguments = LinkParts[LinkParts.Length - 1];
                    w = 1;
                }

                for (int i = 1; i < LinkParts.Length - w; i++)
                {
                    targetPath = targetPath + ";" + LinkParts[i];
                }
            }

            // ショートカット作成に必要なPathを指定する
            WshShellClass wsh = new WshShellClass();
            // The .lnk path given to CreateShortcut decides where Save writes the file.
            IWshShortcut shortcut = (IWshShortcut)wsh.CreateShortcut(Shortcutpath); 

            // リンク先のPathと引数
            shortcut.TargetPath = targetPath;
            if (LinkArguments != null)
            {
               shortcut.Arguments = LinkArguments;
            }

            // 作業ディレクトリ
            shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);

            // ウィンドウスタイル: 1 = 通常, 3 = 最大化, 7 = 最小化
            shortcut.WindowStyle = 1;

            // アイコンファイルと、アイコンの位置を数値で
            shortcut.IconLocation = targetPath + ",0";

            //指定した格納先にショートカットを作成
            shortcut.Save();

            //解放            
            Marshal.ReleaseComObject(shortcut);
            // Both COM objects are released right after Save rather than left for finalization.
            Marshal.ReleaseComObject(wsh);

            // Either returns true or throws, and a COM or Save failure propagates out of
            // Main_Load.
            return true;
        }

        /// <summary>
        /// Creates or opens the HKLM Uninstall subkey named by the first registry entry and writes
        /// each later entry as a value. Later entries have the form name;;;value or
        /// name;;;\relative path;;;arguments.
        /// </summary>
        private bool AddRegistry()
        {
            RegistryKey regKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + RegistorySt[0]);

            for (int i = 1; i < RegistorySt.Length; i++)
			{
                 string[] sep = { ";;;" };
                 string[] regSt = RegistorySt[i].Split(sep, StringSplitOptions.None);

                 string first = regSt[0];
                 string second = regSt[1];

                 // A value starting with a backslash is a path under the install root, followed by
                 // a space and the optional third part.
                 // UninstallString;;;\Tool\Setup.exe;;;Uninstall yields install
                 // root\Tool\Setup.exe Uninstall; with no third part, a trailing space remains.
                 if (second.StartsWith("\\"))
                 {
                     second = Path.Combine(ProgramFilePath, second.Remove(0, 1));
                     second += " ";
                     if (regSt.Length > 2){second += regSt[2];}
                 }
                 else if (second.StartsWith("CurrentDate"))
                 {
                     // Any value beginning with CurrentDate is replaced by today's local date as
                     // eight digits.
                     second = DateTime.Now.ToString("yyyyMMdd");
                 }
                 regKey.SetValue(first, second);                
             }

            // Integer arguments are stored as DWORD 1, which the Windows uninstall list reads as
            // hiding Modify and Repair.
            regKey.SetValue("NoModify", 1);
            regKey.SetValue("NoRepair", 1);
            

            regKey.Close();

            return true;
        }




        #region


        /// <summary>
        /// Reads the machine-scope PROCESSOR_ARCHITECTURE variable; a missing variable or x86
        /// counts as 32-bit, and any other value on NT counts as 64-bit.
        /// </summary>
        private bool Is64bitOS()
        {
            // Windows NT系ならTrue
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Windows UsermodeのOS bit数グローバル変数取得
                string bit_val = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);

                // x86なら64bitOSではない
                if (bit_val == null || bit_val == "x86")
                {
                    // 32bit
                    return false;
                }
                // 64bitOSである
                else
                {
                    // 64bit
                    return true;
                }
            }
            // Windows NT系 以外
            else
            {
                // 32bit
                return false;
            }
        }


        /// <summary>
        /// Asks shell32 for the CSIDL folder path in a 255-character buffer; passing false for
        /// fCreate means the folder is not created if it is absent.
        /// </summary>
        private string getSpecialPath(int folderCSIDL)
        {
            StringBuilder path = new StringBuilder(255);
            SHGetSpecialFolderPath(IntPtr.Zero, path, folderCSIDL, false);
            return path.ToString();
        }

        [DllImport("shell32.dll")]
        private static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner,[Out] StringBuilder lpszPath, int nFolder, bool fCreate);


        #endregion
        #endregion
    }
}
