/*
 * Uninstalls one printer driver package and its related files from the machine, showing progress
 * in a small form while a BackgroundWorker does the work. Main_Load loads the localized text
 * arrays from Setting and starts the worker. Main_BGW_DoWork runs the steps in a fixed order:
 * delete printers using the driver, remove devices, delete the driver package and OEM INF files,
 * delete the monitor files and registry keys, then delete the installed files and folders. The
 * worker hands status text to the UI thread through ContentsSt and ReportProgress, and records the
 * outcome in the shared error field. RunWorkerCompleted turns that field into one message box and
 * closes the form.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.ServiceProcess;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Printing;
using Microsoft.Win32;
using Microsoft.VisualBasic.FileIO;
using SearchOption = Microsoft.VisualBasic.FileIO.SearchOption;


namespace WindowsDriverUninstaller
{
	/// <summary>
	/// Form that runs the whole uninstall on its own as soon as it loads, with no user input beyond
	/// dismissing the final message.
	/// </summary>
	public class Main : System.Windows.Forms.Form
	{

		/// <summary>
		/// Flags passed to SetupUninstallOEMInf; only SUOI_FORCEDELETE is used, by
		/// UninstallInfByText.
		/// </summary>
		private enum SetupUOInfFlags : uint
		{
			NONE = 0x00000000,
			SUOI_FORCEDELETE = 0x00000001
		}

		/// <summary>
		/// Outcome codes kept in the error field and mapped to messages in RunWorkerCompleted.
		/// RemoveFile and RemoveFolder reuse SUCCESS, ERROR_REMOVE_DRIVER (target absent) and
		/// ERROR_REMOVE_PACKAGE (exception or still present) as their own return codes.
		/// </summary>
		private static class ErrorResult
		{
			public const int SUCCESS = 0;
			public const int ERROR_REMOVE_DRIVER = -1;
			public const int ERROR_REMOVE_PACKAGE = -2;
			public const int ERROR_REMOVE_DRIVER_FILES = -3;
			public const int ERROR_REMOVE_REGISTORY = -10;
			public const int ERROR_REMOVE_UNINSTALL_FILES = -11;
		}



		[DllImport("winspool.drv", EntryPoint="OpenPrinter", SetLastError=true, CharSet=CharSet.Auto)]
		private static extern bool OpenPrinter(
			string pPrinterName,
			out IntPtr hPrinter,
			IntPtr pDefault
		);

		[DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
		private static extern bool ClosePrinter(
			[In] IntPtr hPrinter
		);

		[DllImport("winspool.drv", EntryPoint = "GetPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool GetPrinter(
			IntPtr hPrinter,
			int dwLevel,
			IntPtr pPrinter,
			int cbBuf,
			out int pcbNeeded
		);

		/// <summary>
		/// Managed mirror of the level-2 printer record that GetPrinter fills; field order and
		/// types must match the native layout for PtrToStructure to read it. Only pPrinterName,
		/// pDriverName and cJobs are read here.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		public struct PRINTER_INFO_2
		{
			public string pServerName;
			public string pPrinterName;
			public string pShareName;
			public string pPortName;
			public string pDriverName;
			public string pComment;
			public string pLocation;
			public IntPtr pDevMode;
			public string pSepFile;
			public string pPrintProcessor;
			public string pDatatype;
			public string pParameters;
			public IntPtr pSecurityDescriptor;
			public uint Attributes;
			public uint Priority;
			public uint DefaultPriority;
			public uint StartTime;
			public uint UntilTime;
			public uint Status;
			public uint cJobs;
			public uint AveragePPM;
		};

		/// <summary>
		/// Uses the two-call pattern: the first GetPrinter call with a null buffer only reports the
		/// size needed, and the second fills a buffer of that size. An unopenable printer or a zero
		/// size throws, and getDriverPrinterList does not catch it, so the exception ends the
		/// worker.
		/// </summary>
		public static PRINTER_INFO_2 GetPrinterInfo(string printerName)
		{

			IntPtr hPrinter;
			if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			IntPtr pAddr = IntPtr.Zero;
			try
			{
				int nBytesNeeded;
				GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out nBytesNeeded);
				if (nBytesNeeded <= 0)
				{
					throw new Exception("fail");
				}

				pAddr = Marshal.AllocHGlobal(nBytesNeeded);

				int nBytesNeeded2;
				if (!GetPrinter(hPrinter, 2, pAddr, nBytesNeeded, out nBytesNeeded2))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				PRINTER_INFO_2 oPrinterInfo2 = (PRINTER_INFO_2)Marshal.PtrToStructure(pAddr, typeof(PRINTER_INFO_2));
				return oPrinterInfo2;
			}
			finally
			{
				// Runs on every path, so the printer handle is closed and the buffer released even
				// when a throw happens first.
				ClosePrinter(hPrinter);
				Marshal.FreeHGlobal(pAddr);
			}
		}

		[DllImport("shell32.dll")]
		private extern static bool SHGetSpecialFolderPath(IntPtr hwndOwner,
														  [Out] StringBuilder lpszPath,
														  int nFolder,
														  bool fCreate);

		[DllImport("kernel32.dll", SetLastError=true)]
		private static extern bool RemoveDirectory(
			string lpPathName
		);


		[DllImport("setupapi.dll", SetLastError=true)]
		private static extern bool SetupUninstallOEMInf(
			string InfFileName,
			SetupUOInfFlags Flags,
			IntPtr Reserved
		);

		[DllImport("winspool.drv")]
		public static extern Int32 DeletePrinterDriver(string pName, string pEnvironment, string pDriverName);

		/// <summary>
		/// Level-2 driver record as returned by EnumPrinterDrivers. getDriversInfo steps through
		/// the native array by Marshal.SizeOf of this struct, so its layout must match the native
		/// one.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct DRIVER_INFO_2
		{
			public uint cVersion;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pEnvironment;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pDriverPath;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pDataFile;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pConfigFile;
		}

		[DllImport("winspool.drv", SetLastError=true, CharSet = CharSet.Auto)]
		private static extern bool EnumPrinterDrivers(
			string pName,
			string pEnvironment,
			uint level,
			IntPtr pDriverInfo,
			uint cdBuf,
			ref uint pcbNeeded,
			ref uint pcRetruned
		);

		[DllImport("Kernel32.dll", EntryPoint="GetLastError", SetLastError=true)]
		private static extern int GetLastError();

		[DllImport("kernel32.dll")]
		static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)]string lpLibFileName);

		[DllImport("kernel32.dll")]
		static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)]string lpProcName);

		/// <summary>
		/// Must match the signature of the DriverRemove export that removeDevice binds through
		/// GetProcAddress.
		/// </summary>
		delegate bool DriverRemove(string DeviceID);

		[DllImport("kernel32.dll")]
		static extern bool FreeLibrary(IntPtr hModule);

		private const int CSIDL_COMMON_PROGRAMS = 0x17;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label Del_Name_LB;
		private System.Windows.Forms.ProgressBar Del_progressBar;

		/// <summary>
		/// UI culture name read in Main_Load; the message helpers compare it with "ar" to choose
		/// right-to-left reading.
		/// </summary>
		public string Culture;

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
			this.Del_Name_LB = new System.Windows.Forms.Label();
			this.Del_progressBar = new System.Windows.Forms.ProgressBar();
			this.Main_BGW = new System.ComponentModel.BackgroundWorker();
			this.Progress_Timer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// Del_Name_LB
			// 
			resources.ApplyResources(this.Del_Name_LB, "Del_Name_LB");
			this.Del_Name_LB.Name = "Del_Name_LB";
			// 
			// Del_progressBar
			// 
			resources.ApplyResources(this.Del_progressBar, "Del_progressBar");
			this.Del_progressBar.Name = "Del_progressBar";
			// 
			// Main_BGW
			// 
			this.Main_BGW.WorkerReportsProgress = true;
			this.Main_BGW.DoWork += new System.ComponentModel.DoWorkEventHandler(this.Main_BGW_DoWork);
			this.Main_BGW.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.Main_BGW_RunWorkerCompleted);
			this.Main_BGW.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.Main_BGW_ProgressChanged);
			// 
			// Progress_Timer
			// 
			this.Progress_Timer.Interval = 500;
			this.Progress_Timer.Tick += new System.EventHandler(this.Progress_Timer_Tick);
			// 
			// Main
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.Del_progressBar);
			this.Controls.Add(this.Del_Name_LB);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Main";
			this.Load += new System.EventHandler(this.Main_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Set to false by getDriverPrinterList when any matching printer still has queued jobs;
		/// DoWork then stops before removing anything.
		/// </summary>
		private bool NotJob = true;

		/// <summary>
		/// Progress bar maximum: matching printer count plus 10. The 10 covers the nine counted
		/// steps after the printer loop plus the final report from ViewFinish.
		/// </summary>
		private int ProgMax;
		/// <summary>
		/// Status text shared with the UI thread. The worker always sets it just before
		/// ReportProgress(-1), which tells the handler to show it.
		/// </summary>
		private string ContentsSt;
		private System.ComponentModel.BackgroundWorker Main_BGW;
		private System.Windows.Forms.Timer Progress_Timer;
		private int timercount;
		/// <summary>
		/// Starts at SUCCESS. A fatal step sets it and stops, while a non-fatal step sets it and
		/// continues, so a later failure overwrites an earlier one.
		/// </summary>
		private int error;

		/// <summary>
		/// Localized string tables filled from Setting in Main_Load. DoWork uses fixed indexes into
		/// them, so each table must have at least the indexes read below.
		/// </summary>
		public string[] DipTitleUI;
		public string[] TopUI;
		public string[] InformationFileUI;
		public string[] DeleteFileUI;
		public string[] DeleteFolderUI;
		public string[] MessageUI;
		public string[] ErrorUI;


		private Setting appSettings = new Setting();

		// disable the window's close button
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				cp.ClassStyle |= 0x200;
				return cp;
			}
		}



		public Main()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Loads all text before starting the worker, because the worker reads TopUI,
		/// InformationFileUI and the delete lists right away.
		/// </summary>
		private void Main_Load(object sender, System.EventArgs e)
		{
			Culture = Convert.ToString(Thread.CurrentThread.CurrentUICulture);

			DipTitleUI = appSettings.Title;
			TopUI = appSettings.Top;
			InformationFileUI = appSettings.InformationFile;
			DeleteFileUI = appSettings.DeleteFile;
			DeleteFolderUI = appSettings.DeleteFolder;
			MessageUI = appSettings.Message;
			ErrorUI = appSettings.Error;

			Text = DipTitleUI[0];
			Del_progressBar.Minimum = 0;
			Del_progressBar.Value = 0;
			Del_Name_LB.Text = TopUI[0];

			// Setting TopMost and then clearing it brings the form to the front without leaving it
			// pinned above other windows.
			TopMost = true;
			TopMost = false;

			Main_BGW.RunWorkerAsync();
		}
		/// <summary>
		/// Runs on the worker thread. Fatal failures call ViewFinish and return early, while
		/// failures during file and registry cleanup only set error and carry on. Example with 2
		/// matching printers: ProgMax is 12, count reaches 2 after the loop and 11 before the
		/// folder step, and ViewFinish reports 12.
		/// </summary>
		private void Main_BGW_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			string[] printer;
			string[] driverPrinters;
			bool RemoveCmp = true;
			string KeyName;

			int count = 0;
			int BaseProg = 10;

			printer = getPrinterName();
			driverPrinters = getDriverPrinterList(printer);

			// No printer uses the driver, so printer and device removal are skipped and only the
			// 10 base steps remain.
			if (driverPrinters == null)
			{
				ProgMax = BaseProg;
			}
			else
			{
				// A printer with pending jobs aborts the whole run with ERROR_REMOVE_DRIVER before
				// any spooler restart or deletion.
				if (NotJob == false)
				{
					Thread.Sleep(1500);
					error = ErrorResult.ERROR_REMOVE_DRIVER;
					ViewFinish();
					return;
				}
				// Restarts the spooler before deleting printers; the sleeps give the service time
				// to settle.
				StopSpooler();
				System.Threading.Thread.Sleep(1000);
				StartSpooler();
				System.Threading.Thread.Sleep(3000);

				ContentsSt = TopUI[1];
				Main_BGW.ReportProgress(-1);
				ProgMax = driverPrinters.Length + BaseProg;

				for (int i = 0; i < driverPrinters.Length; i++)
				{
					if (!RemovePrinter(driverPrinters[i]))
					{
						RemoveCmp = false;
					}
					count++;
					Main_BGW.ReportProgress(count);
					System.Threading.Thread.Sleep(1000);
				}

				// Device removal runs only when every printer was deleted, using the two device
				// IDs at indexes 10 and 11.
				if (RemoveCmp)
				{
					string[] DeviceID = new string[2];
					DeviceID[0] = InformationFileUI[10];
					DeviceID[1] = InformationFileUI[11];
					RemoveCmp = removeDevice(DeviceID);
				}
			}

			if (!RemoveCmp)
			{
				error = ErrorResult.ERROR_REMOVE_DRIVER;
				ViewFinish();
				return;
			}

			ContentsSt = TopUI[2];
			Main_BGW.ReportProgress(-1);
			// Restarts the spooler again before the driver package is deleted; a package failure
			// is fatal.
			StopSpooler();
			System.Threading.Thread.Sleep(1000);
			StartSpooler();
			System.Threading.Thread.Sleep(3000);
			RemoveCmp = RemoveDriverPacage(InformationFileUI[3]);
			if (!RemoveCmp)
			{
				error = ErrorResult.ERROR_REMOVE_PACKAGE;
				ViewFinish();
				return;
			}
			count++;
			Main_BGW.ReportProgress(count);

			ContentsSt = TopUI[3];
			Main_BGW.ReportProgress(-1);
			// Leaves the spooler stopped while the language monitor, monitor key and port monitor
			// files are removed, and starts it again only at the TopUI[6] step.
			StopSpooler();
			count++;
			Main_BGW.ReportProgress(count);

			ContentsSt = TopUI[4];
			Main_BGW.ReportProgress(-1);
			if (!RemoveLanguageMonitor(InformationFileUI[4]))
			{
				error = ErrorResult.ERROR_REMOVE_DRIVER_FILES;
			}
			count++;
			Main_BGW.ReportProgress(count);

			ContentsSt = TopUI[5];
			Main_BGW.ReportProgress(-1);
			// The monitor key name comes from index 2. If deleting it fails, the two port-monitor
			// file steps are skipped but still counted (count += 3), so progress totals stay
			// aligned.
			KeyName = "System\\CurrentControlSet\\Control\\Print\\Monitors\\" + InformationFileUI[2];
			if (!RemoveRegistory(KeyName))
			{
				error = ErrorResult.ERROR_REMOVE_DRIVER_FILES;
				count += 3;
				Main_BGW.ReportProgress(count);
			}
			else
			{
				count++;
				Main_BGW.ReportProgress(count);
				for (int i = 0; i < 2; i++)
				{
					// Indexes 0 and 1 of InformationFileUI name the two port monitor files in the
					// system directory.
					if (!RemovePortMonitorFile(InformationFileUI[i]))
					{
						error = ErrorResult.ERROR_REMOVE_DRIVER_FILES;
					}
					count++;
					Main_BGW.ReportProgress(count);
				}
			}
			ContentsSt = TopUI[6];
			Main_BGW.ReportProgress(-1);
			StartSpooler();
			count++;					// ステップ8
			Main_BGW.ReportProgress(count);

			ContentsSt = TopUI[7];
			Main_BGW.ReportProgress(-1);
			// Removes the uninstall entry named at index 5; failure is fatal and skips deleting
			// the installed files and folders.
			KeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + InformationFileUI[5];
			if (!RemoveRegistory(KeyName))
			{
				error = ErrorResult.ERROR_REMOVE_REGISTORY;
				ViewFinish();
				return;
			}
			count++;					// ステップ9
			Main_BGW.ReportProgress(count);

			ContentsSt = TopUI[8];
			Main_BGW.ReportProgress(-1);
			for (int i = 0; i < DeleteFileUI.Length; i++)
			{
				if (!RemoveInstallFile(DeleteFileUI[i]))
				{
					error = ErrorResult.ERROR_REMOVE_UNINSTALL_FILES;
				}
			}
			count++;					// ステップ10
			Main_BGW.ReportProgress(count);

			// The folder step adds nothing to count; ViewFinish then jumps the bar to ProgMax.
			ContentsSt = TopUI[9];
			Main_BGW.ReportProgress(-1);
			for (int i = 0; i < DeleteFolderUI.Length; i++)
			{
				if (!RemoveInstallFolder(DeleteFolderUI[i]))
				{
					error = ErrorResult.ERROR_REMOVE_UNINSTALL_FILES;
				}
			}

			ViewFinish();
		}

		/// <summary>
		/// Runs on the UI thread. A negative value means "show ContentsSt" and restarts the dot
		/// animation while the bar is not yet full. A non-negative value is a step count. Maximum
		/// is set from ProgMax at the first report while Value is still 0, because ProgMax is only
		/// known once the worker has counted printers.
		/// </summary>
		private void Main_BGW_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			if (e.ProgressPercentage < 0)
			{
				this.Progress_Timer.Stop();
				Del_Name_LB.Text = ContentsSt;
				if (Del_progressBar.Value < Del_progressBar.Maximum)
				{
					this.Progress_Timer.Start();
				}
			}
			else
			{
				if (Del_progressBar.Value == 0) Del_progressBar.Maximum = ProgMax;
				Del_progressBar.Value = e.ProgressPercentage;
			}
		}

		/// <summary>
		/// Shows exactly one message chosen by the final error value, then closes the form, which
		/// ends the application.
		/// </summary>
		private void Main_BGW_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			TopMost = true;
			TopMost = false;

			// A worker that threw stopped part way, so it is not reported as a success.
			if (e.Error != null) error = ErrorResult.ERROR_REMOVE_DRIVER;

			switch (error)
			{
				case ErrorResult.SUCCESS:
					InformationMessage_OK(MessageUI[1], this.Text, this.Culture);
					break;

				case ErrorResult.ERROR_REMOVE_DRIVER:
					WarningMessage_OK(ErrorUI[4], Text, this.Culture);
					break;
				case ErrorResult.ERROR_REMOVE_PACKAGE:
					WarningMessage_OK(ErrorUI[5], Text, this.Culture);
					break;
				case ErrorResult.ERROR_REMOVE_DRIVER_FILES:
					InformationMessage_OK(MessageUI[2], Text, this.Culture);
					break;
				case ErrorResult.ERROR_REMOVE_REGISTORY:
					WarningMessage_OK(ErrorUI[6], Text, this.Culture);
					break;

				case ErrorResult.ERROR_REMOVE_UNINSTALL_FILES:
					InformationMessage_OK(MessageUI[3], Text, this.Culture);
					break;
			}
			Close();
		}

		/// <summary>
		/// Lists the installed printer names; RemovePrinter compares two such lists to judge
		/// whether a delete took effect.
		/// </summary>
		private string[] getPrinterName()
		{
			ArrayList ret = new ArrayList();
			string[] PrinterList;
			foreach (string sPrinter in PrinterSettings.InstalledPrinters)
			{
				ret.Add(sPrinter);
			}

			PrinterList = (string[])ret.ToArray(typeof(string));

			return PrinterList;
		}

		/// <summary>
		/// Selects printers whose driver name matches InformationFileUI[3] exactly (case- and
		/// culture-sensitive CompareTo). A matching printer is listed even when it has jobs, but it
		/// also clears NotJob. An empty result becomes null, which DoWork treats as "nothing to
		/// remove".
		/// </summary>
		private string[] getDriverPrinterList(string[] List)
		{
			ArrayList ret = new ArrayList();
			string[] PrinterList = null;

			NotJob = true;

			for (int i = 0; i < List.Length; i++)
			{
				PRINTER_INFO_2 oPrinterInfo2 = GetPrinterInfo(List[i]);
				if (oPrinterInfo2.pDriverName.CompareTo(InformationFileUI[3]) == 0)
				{
					if (oPrinterInfo2.cJobs == 0)
					{
						ret.Add(oPrinterInfo2.pPrinterName);
					}
					else
					{
						ret.Add(oPrinterInfo2.pPrinterName);
						NotJob = false;
					}
				}
			}

			PrinterList = (string[])ret.ToArray(typeof(string));

			if (PrinterList.Length == 0) PrinterList = null;

			return PrinterList;
		}


		/// <summary>
		/// Deletes one printer through rundll32 printui in quiet mode. Names containing a double
		/// quote are refused because the name is wrapped in quotes on the command line. Success
		/// means the installed printer count changed; an unchanged count or any exception returns
		/// false.
		/// </summary>
		private bool RemovePrinter(string RemPrinter)
		{			
			if (RemPrinter != null && RemPrinter.IndexOf('"') >= 0) return false;

			string strArguments = "printui.dll,PrintUIEntry /q /dl /n ";
			strArguments += "\"" + RemPrinter + "\"";

			try
			{
				string[] befPrnList = getPrinterName();
				ProcessStartInfo process = new ProcessStartInfo("Rundll32.exe");
				process.Arguments = strArguments;
				process.WindowStyle = ProcessWindowStyle.Normal;
				Process pro = Process.Start(process);
				pro.WaitForExit();
				if (pro.WaitForExit(10000))
				{
					StopSpooler();
					System.Threading.Thread.Sleep(1000);
					StartSpooler();
				}
				string[] aftPrnList = getPrinterName();
				if (befPrnList.Length == aftPrnList.Length) return false;

			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns true at once when the driver is not installed. Otherwise it asks printui to
		/// delete the driver and enumerates again; a driver still listed, or a failed enumeration,
		/// returns false. Only after that does RemovePacage remove the OEM INF files.
		/// </summary>
		private bool RemoveDriverPacage(string DriverName)
		{
			if (DriverName != null && DriverName.IndexOf('"') >= 0) return false;

			String strArguments = "printui.dll,PrintUIEntry /q /dd /m ";
			strArguments += "\"" + DriverName + "\"";

			DRIVER_INFO_2[] driverList = getDriversInfo();
			if (driverList == null) return false;

			if (findDriver(DriverName, driverList))
			{

				try
				{
					ProcessStartInfo process = new ProcessStartInfo("Rundll32.exe");
					process.Arguments = strArguments;
					process.WindowStyle = ProcessWindowStyle.Normal;
					Process pro = Process.Start(process);
					pro.WaitForExit();

					DRIVER_INFO_2[] driverList2 = getDriversInfo();
					if (driverList2 == null) return false;
					if (findDriver(DriverName, driverList2)) return false;

				}
				catch (Exception)
				{
					return false;
				}
			}
			else
			{
				return true;
			}

			return RemovePacage(DriverName);
		}

		/// <summary>
		/// Deletes the driver through the spooler API on the local server and default environment;
		/// a zero return counts as failure.
		/// </summary>
		private bool RemoveDriverPacage2(string DriverName)
		{
			int ret = DeletePrinterDriver(null, null, DriverName);
			if (ret == 0) return false;
			return true;
			
		}

		/// <summary>
		/// Calls EnumPrinterDrivers first with no buffer. Success there means there are no drivers,
		/// so an empty array is returned. Only error 122 from that probe leads on to allocating
		/// dwNeeded bytes; any other error returns null. The second call's records are read at a
		/// stride of Marshal.SizeOf(DRIVER_INFO_2), and the buffer is freed on both outcomes.
		/// </summary>
		private DRIVER_INFO_2[] getDriversInfo()
		{
			uint dwNeeded = 0;
			uint dwReturned = 0;

			if ( EnumPrinterDrivers(null, null, 2,IntPtr.Zero, 0, ref dwNeeded, ref dwReturned) )
			{
				DRIVER_INFO_2[] driverInfoList = new DRIVER_INFO_2[0];
				return driverInfoList;
			}

			int lastError = Marshal.GetLastWin32Error();

			if (lastError != 122) return null;

			IntPtr data = Marshal.AllocHGlobal((int)dwNeeded);

			if (EnumPrinterDrivers(null, null, 2, data, dwNeeded ,ref dwNeeded, ref dwReturned) )
			{

				DRIVER_INFO_2[] driverInfoList = new DRIVER_INFO_2[dwReturned];

				long IntPtrValue = data.ToInt64();
				Type driverInfoType = typeof(DRIVER_INFO_2);
				int structSize = Marshal.SizeOf(driverInfoType);

				for (int i = 0; i < dwReturned; i++)
				{
					driverInfoList[i] = (DRIVER_INFO_2)Marshal.PtrToStructure(new IntPtr(IntPtrValue), driverInfoType );
					IntPtrValue += structSize;
				}

				Marshal.FreeHGlobal(data);
				return driverInfoList;
			}
			else
			{
				Marshal.FreeHGlobal(data);
				return null;
			}
		}
		/// <summary>
		/// Exact, case-sensitive match against each driver's pName; an empty list returns false.
		/// </summary>
		private bool findDriver(string DriverName, DRIVER_INFO_2[] DriverList)
		{
			for (int i = 0; i < DriverList.Length; i++)
			{
				if (DriverList[i].pName.CompareTo(DriverName) == 0) return true;
			}
			return false;
		}

		/// <summary>
		/// Finds every oem*.inf under %SYSTEMROOT%\Inf whose text contains the driver name, and
		/// fails if none do. On Windows version 5.1 or 5.2 it uninstalls them with
		/// SetupUninstallOEMInf and then clears matching DRVSTORE folders. On other versions it
		/// calls pnputil for each file.
		/// </summary>
		private bool RemovePacage(string DriverName)
		{
			string[] deletefile;
			string systemroot = Environment.GetEnvironmentVariable("SYSTEMROOT");
			string InfDir = systemroot + "\\Inf";
			string[] currentFile = Directory.GetFiles(InfDir, "oem*.inf", System.IO.SearchOption.AllDirectories);
			string CDpath = Application.StartupPath;
			string FindTest = Path.Combine(CDpath, InformationFileUI[6]);

			deletefile = FindInOemFiles(InfDir, InformationFileUI[3]);

			if (deletefile == null)
			{
				return false;
			}

			OperatingSystem OSVer = Environment.OSVersion;

			if ((OSVer.Version.Major == 5) && ((OSVer.Version.Minor == 1) || (OSVer.Version.Minor == 2)))
			{
				if (!UninstallInfByText(deletefile))
				{
					return false;
				}
				RemovePackageFolder(InformationFileUI[7], InformationFileUI[6]);
			}
			else
			{

				if (!UninstallInfPnputil(deletefile))
				{
					return false;
				}
			}

			return true;
		}
			
		/// <summary>
		/// Returns true at once for identical path strings. Otherwise it clears read-only on both
		/// files, compares lengths, then compares byte by byte until a mismatch or both reach -1 at
		/// the end, and restores read-only afterwards. Files of different length compare false
		/// without being read.
		/// </summary>
		private bool FileCompare(string file1, string file2)
		{

			// ファイルの比較を行う

			FileInfo fInfo1 = new FileInfo(file1);
			bool fInfolock = false;
			FileInfo fInfo2 = new FileInfo(file2);
			bool fInfo2lock = false;

			// リードオンリー属性の場合は一時的に解除する
			if (file1 == file2)
			{
				return true;
			}

			try
			{
				if ((fInfo1.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					fInfo1.Attributes = FileAttributes.Normal;
					fInfolock = true;
				}

				if ((fInfo2.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					fInfo2.Attributes = FileAttributes.Normal;
					fInfo2lock = true;
				}
			}
			catch
			{
				if (fInfolock) fInfo1.Attributes = FileAttributes.ReadOnly;
				if (fInfo2lock) fInfo2.Attributes = FileAttributes.ReadOnly;
				return false;
			}

			// FileStreamで比較する
			FileStream fs1 = new FileStream(file1, FileMode.Open);
			FileStream fs2 = new FileStream(file2, FileMode.Open);
			int data1, data2;
			bool compresult = false;

			try
			{
				if (fs1.Length == fs2.Length)
				{
					//バイト型でFileStreamから１バイト読み込む
					//ファイルの終わりならば-1が返ってくる
					do
					{
						data1 = fs1.ReadByte();
						data2 = fs2.ReadByte();
					} while ((data1 == data2) && (data1 != -1));

					//ファイルの終わりならば-1が返ってくる
					if (data1 == data2) compresult = true;
				}
			}
			catch
			{
			}
			finally
			{
				//FileStreamを閉じる
				fs1.Close();
				fs2.Close();

				if (fInfolock) fInfo1.Attributes = FileAttributes.ReadOnly;
				if (fInfo2lock) fInfo2.Attributes = FileAttributes.ReadOnly;
			}

			return compresult;
		}
		/// <summary>
		/// Uses the Visual Basic FindInFiles helper with a case-sensitive search of every
		/// subdirectory, limited to oem*.inf. It returns null rather than an empty array when
		/// nothing matches.
		/// </summary>
		private string[] FindInOemFiles(string TargetPath, string TargetValue)
		{
			bool ignoreCase = false;
			SearchOption searchOption = SearchOption.SearchAllSubDirectories;
			System.Collections.ObjectModel.ReadOnlyCollection<string> results = 
				Microsoft.VisualBasic.FileIO.FileSystem.FindInFiles(TargetPath,TargetValue, ignoreCase, searchOption, "oem*.inf");
			System.Collections.ArrayList list = new System.Collections.ArrayList();

			foreach (string s in results)
			{
				list.Add( s );
			}

			if (list.Count == 0) return null;
			return (string[])list.ToArray(typeof(string));

		}
		/// <summary>
		/// Clears read-only on each INF and passes only its file name to SetupUninstallOEMInf with
		/// force-delete. The result is true only if every call made reported success.
		/// </summary>
		private bool UninstallInfByText(string[] deletefile)
		{
			bool ret = true;
			for(int i = 0; i < deletefile.Length; i++ )
			{
				FileInfo fInfo = new FileInfo(deletefile[i]);
				if ((fInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					fInfo.Attributes = FileAttributes.Normal;
				}
				ret = ret && SetupUninstallOEMInf(Path.GetFileName( deletefile[i] ), SetupUOInfFlags.SUOI_FORCEDELETE, IntPtr.Zero);
			}

			return ret;

		}
		/// <summary>
		/// Looks under System32\DRVSTORE for folders whose name contains PackageName
		/// (case-insensitive). Each such folder that also holds InfName is deleted recursively. A
		/// missing store or no matching folder also returns true; any exception from deletion
		/// propagates.
		/// </summary>
		private bool RemovePackageFolder(string PackageName, string InfName)
		{
			string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
			string driverStroDir = Path.Combine(systemDir, "DRVSTORE");

			if (!Directory.Exists(driverStroDir))
			{
				return true;
			}

			string file;
			string[] directory = Directory.GetDirectories(driverStroDir, "*");
			ArrayList DeleteDirList = new ArrayList();

			foreach(string dir in directory)
			{
				if(dir.IndexOf(PackageName, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					DeleteDirList.Add(dir);
				}
			}

			if (DeleteDirList.Count == 0)
			{
				return true;
			}

			string [] DelDir = (string[])DeleteDirList.ToArray(typeof(string));

			for(int i = 0; i < DelDir.Length; i++)
			{
				file = Path.Combine(DelDir[i], InfName);
				FileInfo fInfo = new FileInfo(file);
				if ((fInfo.Exists))
				{
					DeleteDirectory(DelDir[i]);
				}
			}

			return true;
		}


		/// <summary>
		/// Read-only attributes are cleared through the whole tree first so that the recursive
		/// Delete can remove every entry.
		/// </summary>
		private void DeleteDirectory(string dir)
		{
			DirectoryInfo dirInfo = new DirectoryInfo(dir);
			RemoveReadonlyAttribute(dirInfo);
			dirInfo.Delete(true);
		}

		private void RemoveReadonlyAttribute(DirectoryInfo dirInfo)
		{
			if ((dirInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
			{
				dirInfo.Attributes = FileAttributes.Normal;
			}
			FileInfo[] fis = dirInfo.GetFiles();
			foreach (FileInfo fi in fis)
			{
				if ((fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					fi.Attributes = FileAttributes.Normal;
				}
			}
			DirectoryInfo[] dis = dirInfo.GetDirectories();
			foreach (DirectoryInfo di in dis)
			{
				RemoveReadonlyAttribute(di);
			}
		}


		/// <summary>
		/// Runs "pnputil -d &lt;name&gt;" hidden for each INF and waits for it. A non-zero exit
		/// code or a start failure makes the result false, but the remaining files are still
		/// processed.
		/// </summary>
		private bool UninstallInfPnputil(string[] deletefile)
		{
			bool ret = true;
			for( int i = 0; i < deletefile.Length; i++ )
			{
				try
				{
					Process pro;
					ProcessStartInfo process = new ProcessStartInfo("pnputil.exe");
					process.Arguments = "-d " + Path.GetFileName( deletefile[i] );
					process.WindowStyle = ProcessWindowStyle.Hidden;
					pro = Process.Start(process);
					pro.WaitForExit();
					if (pro.ExitCode != 0) ret = false;
				}
				catch
				{
					ret = false;
				}
			}
			return ret;
		}

		/// <summary>
		/// Retries deletion of the language monitor file in the system directory for up to 60
		/// seconds, since the file may stay locked for a while after the spooler stops. A missing
		/// file counts as success; only repeated exceptions until the deadline give false.
		/// </summary>
		private bool RemoveLanguageMonitor(string LMFileName)
		{
			string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
			string LMFile = Path.Combine(systemDir, LMFileName);

			FileInfo fInfo = new FileInfo(LMFile);

			Stopwatch sw = new Stopwatch();
			sw.Start();
			do
			{
				switch (RemoveFile(fInfo))
				{
					case ErrorResult.ERROR_REMOVE_DRIVER:
					case ErrorResult.SUCCESS:
						sw.Stop();
						return true;
					case ErrorResult.ERROR_REMOVE_PACKAGE:
						break;
				}
			} while (sw.ElapsedMilliseconds <= (60 * 1000));

			sw.Stop();
			return false;
		}

		/// <summary>
		/// A missing file counts as removed; only an exception during delete returns false.
		/// </summary>
		private bool RemovePortMonitorFile(string PMFileName)
		{
			string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
			string PMFile = Path.Combine(systemDir, PMFileName);

			FileInfo fInfo = new FileInfo(PMFile);
			if (RemoveFile(fInfo) == ErrorResult.ERROR_REMOVE_PACKAGE)
			{
				return false;
			}
			return true;
		}

		private bool RemoveInstallFile(string InstallFile)
		{
			string[] separator = { ";;;" };
			// Each entry has the form "<root>;;;<relative path>" and must contain ";;;". "Program"
			// selects Program Files, or Program Files (x86) on a 64-bit OS. Any other root uses
			// the common Start Menu programs folder. For example, "Program;;;A\\b.dll" becomes
			// Program Files (x86)\A\b.dll on 64-bit.
			string[] FileParts = InstallFile.Split(separator, StringSplitOptions.None);

			string RootPath;
			string RelativePath;
			string FullPath;

			if( FileParts[0].CompareTo("Program") == 0 )
			{
				RootPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				if( Is64bitOS() )
				{
					RootPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
				}
			}
			else
			{
				RootPath = getSpecialPath(CSIDL_COMMON_PROGRAMS);
			}
			RelativePath = FileParts[1];
			FullPath = Path.Combine(RootPath, RelativePath);
			FileInfo FInfo = new FileInfo(FullPath);
			if (RemoveFile(FInfo) == ErrorResult.ERROR_REMOVE_PACKAGE)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Uses the same "&lt;root&gt;;;;&lt;relative path&gt;" form and root rules as
		/// RemoveInstallFile. A folder that is missing counts as removed, while one that still
		/// exists afterwards counts as a failure.
		/// </summary>
		private bool RemoveInstallFolder(string InstallFolder)
		{
			string[] separator = { ";;;" };
			string[] FolderParts = InstallFolder.Split(separator, StringSplitOptions.None);

			string RootPath;
			string RelativePath;
			string FullPath;

			if (FolderParts[0].CompareTo("Program") == 0)
			{
				RootPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				if( Is64bitOS() )
				{
					RootPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
				}
			}
			else
			{
				RootPath = getSpecialPath(CSIDL_COMMON_PROGRAMS);
			}
			RelativePath = FolderParts[1];
			FullPath = Path.Combine(RootPath, RelativePath);
			DirectoryInfo DInfo = new DirectoryInfo(FullPath);
			if (RemoveFolder(DInfo) == ErrorResult.ERROR_REMOVE_PACKAGE)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Deletes the key tree under HKEY_LOCAL_MACHINE. DeleteSubKeyTree throws ArgumentException
		/// when the key does not exist, and that case is treated as already removed; any other
		/// exception returns false.
		/// </summary>
		private bool RemoveRegistory(string keyname)
		{
			bool removecmp = false;

			try
			{
				Registry.LocalMachine.DeleteSubKeyTree(keyname);
				removecmp = true;
			}
			catch (ArgumentException)
			{
				removecmp = true;
			}
			catch
			{
			}
			return removecmp;
		}


		/// <summary>
		/// Returns SUCCESS after deleting (with a one-second pause), ERROR_REMOVE_DRIVER when the
		/// file is absent, and ERROR_REMOVE_PACKAGE when any step throws. Read-only is cleared
		/// first because Delete fails on read-only files.
		/// </summary>
		private int RemoveFile(FileInfo cFileInfo)
		{
			try
			{
				if (cFileInfo.Exists)
				{
					if ((cFileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					{
						cFileInfo.Attributes = FileAttributes.Normal;
					}
					cFileInfo.Delete();
					System.Threading.Thread.Sleep(1000);
				}
				else
				{
					return ErrorResult.ERROR_REMOVE_DRIVER;
				}
			}
			catch
			{
				return ErrorResult.ERROR_REMOVE_PACKAGE;
			}
			return ErrorResult.SUCCESS;
		}

		/// <summary>
		/// Deletes the folder only when it has no files directly inside. The non-recursive Delete
		/// throws when subfolders remain, giving ERROR_REMOVE_PACKAGE. After a pause a fresh
		/// DirectoryInfo re-reads Exists, because the old object keeps its cached state; a folder
		/// still present returns ERROR_REMOVE_PACKAGE.
		/// </summary>
		private int RemoveFolder(DirectoryInfo dirInfo)
		{
			try
			{
				if (dirInfo.Exists)
				{
					if ((dirInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					{
						dirInfo.Attributes = FileAttributes.Normal;
					}
					if (Directory.GetFiles(dirInfo.FullName).Length == 0)
					{
						dirInfo.Delete();
					}
					System.Threading.Thread.Sleep(1000);
					dirInfo = new DirectoryInfo(dirInfo.FullName);
					if (dirInfo.Exists)
					{
						return ErrorResult.ERROR_REMOVE_PACKAGE;
					}
				}
				else
				{
					return ErrorResult.ERROR_REMOVE_DRIVER;
				}
			}
			catch
			{
				return ErrorResult.ERROR_REMOVE_PACKAGE;
			}
			return ErrorResult.SUCCESS;
		}		

		/// <summary>
		/// Fills the bar to ProgMax, shows the closing text and pauses a second so it is visible
		/// before RunWorkerCompleted closes the form.
		/// </summary>
		private void ViewFinish()
		{
			Main_BGW.ReportProgress(ProgMax);
			ContentsSt = TopUI[10];
			Main_BGW.ReportProgress(-1);
			System.Threading.Thread.Sleep(1000);
		}

		/// <summary>
		/// Acts only when the spooler is exactly Stopped and then blocks until it is Running; a
		/// pending state is left unchanged.
		/// </summary>
		private void StartSpooler()
		{
			ServiceController service = new ServiceController("spooler", ".");
				if (service.Status == ServiceControllerStatus.Stopped)
				{
					service.Start();
					service.WaitForStatus(ServiceControllerStatus.Running);
				}
		}

		/// <summary>
		/// Acts only when the spooler is exactly Running and then blocks until it is Stopped.
		/// </summary>
		private void StopSpooler()
		{
			ServiceController service = new ServiceController("spooler", ".");
				if (service.Status == ServiceControllerStatus.Running)
				{
					service.Stop();
					service.WaitForStatus(ServiceControllerStatus.Stopped);
				}
		}
		/// <summary>
		/// Only the exact culture name "ar" gets right-to-left reading; the other message helpers
		/// below follow the same rule.
		/// </summary>
		public void WarningMessage_OK(string Msg, string TitleName, string CultureName)
		{
			if (CultureName == "ar")
			{
				MessageBox.Show(Msg, TitleName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
			}
			else
			{
				MessageBox.Show(Msg, TitleName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
			}
		}
		public DialogResult WarningMessage_OKCancel(string Msg, string TitleName, string CultureName)
		{
			DialogResult result;
			if (CultureName == "ar")
			{
				result = MessageBox.Show(Msg, TitleName, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
			}
			else
			{
				result = MessageBox.Show(Msg, TitleName, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
			}
			return result;
		}
		public DialogResult InformationMessage_YesNo(string Msg, string TitleName, string CultureName)
		{
			DialogResult result;
			if (CultureName == "ar")
			{
				result = MessageBox.Show(Msg, TitleName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
			}
			else
			{
				result = MessageBox.Show(Msg, TitleName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
			}
			return result;
		}
		public void InformationMessage_OK(string Msg, string TitleName, string CultureName)
		{
			if (CultureName == "ar")
			{
				MessageBox.Show(Msg, TitleName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
			}
			else
			{
				MessageBox.Show(Msg, TitleName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
			}
		}

		/// <summary>
		/// Fires every 500 ms. Ticks one to five each append " .", and the sixth restores the plain
		/// status, so the dots cycle every three seconds.
		/// </summary>
		private void Progress_Timer_Tick(object sender, System.EventArgs e)
		{
			if (timercount < 5)
			{
				Del_Name_LB.Text = Del_Name_LB.Text + " .";
				timercount++;
			}
			else
			{
				Del_Name_LB.Text = ContentsSt;
				timercount = 0;
			}
		}
		
		/// <summary>
		/// Reads PROCESSOR_ARCHITECTURE from the machine environment. A null value or "x86" means
		/// 32-bit and any other value means 64-bit; non-NT platforms always report false.
		/// </summary>
		private bool Is64bitOS() 
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) 
			{
				string envar = Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine );
				if( (envar == null) || (envar == "x86") )
				{
					return false;
				}
				else
				{
					return true;
				}

			} 
			else 
			{
				return false;
			}
		}

		/// <summary>
		/// Fills a 255-character buffer from the shell and returns its contents without checking
		/// the call's result.
		/// </summary>
		private string getSpecialPath(int folderCSIDL)
		{
			StringBuilder szGetPath = new StringBuilder(255);
			SHGetSpecialFolderPath(IntPtr.Zero, szGetPath, folderCSIDL, false);
			return szGetPath.ToString();
		}

		/// <summary>
		/// Loads the helper library named at index 9 in a 64-bit process or index 8 in a 32-bit
		/// one, and binds its DriverRemove export. It calls that export for every device ID; the
		/// &amp;= keeps the loop going, so the result is true only if all calls succeed. The
		/// library is freed before returning.
		/// </summary>
		private bool removeDevice(string [] DeviceID)
		{
			IntPtr hModule;
			string LibraryName;

			LibraryName = (IntPtr.Size == 8) ? InformationFileUI[9] : InformationFileUI[8];
			hModule = LoadLibrary(LibraryName);

			if(hModule == IntPtr.Zero)
			{
				return false;
			}

			IntPtr ptr = GetProcAddress(hModule,"DriverRemove");

			DriverRemove method = (DriverRemove)Marshal.GetDelegateForFunctionPointer(ptr, typeof(DriverRemove));
			bool ret = true;

			for (int i = 0; i < DeviceID.Length; i++)
			{
				ret &= method(DeviceID[i]);
			}

			FreeLibrary(hModule);
			return ret;
		}
	}
}
