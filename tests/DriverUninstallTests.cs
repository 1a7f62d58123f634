/*
 * Each test takes a machine prepared with WithDriver and may change it first: it queues a job,
 * saves printer options, swaps the INF or leaves a stray file. It then runs the shared Uninstall
 * helper and checks what survived. Printers are read back through the CUPS lpstat command, and
 * driver, device and INF files from the machine's Windows folders. Registry keys come from
 * machine.Registry, which gives null for a key that is absent. The uninstall key tells a full run
 * from one that stopped early.
 */
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The uninstall stage on a machine that holds the example driver, started from the Start
    /// menu's uninstall entry (the installed Setup.exe Uninstall) and answered OK.
    /// </summary>
    public class DriverUninstallTests
    {
        /// <summary>
        /// The tests that stop early (queued job, no matching INF) expect this key to stay, so its
        /// presence shows the uninstall did not reach its end.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ExamplePrinter";
        private const string MonitorKey = @"System\CurrentControlSet\Control\Print\Monitors\Example Port Monitor";

        /// <summary>
        /// Starts the installed Setup.exe with "Uninstall", presses Return on the window titled
        /// Machine.Title, then again through the overload taking 2, and waits for the programs
        /// before returning so every assertion sees the finished run.
        /// </summary>
        private static void Uninstall(Machine machine)
        {
            machine.Run(machine["ExamplePrinter/Setup.exe"], "Uninstall");
            Machine.Press(Machine.Title, "Return");
            Machine.Press(Machine.Title, "Return", 2);
            machine.WaitForPrograms();
        }

        /// <summary>
        /// The driver's .ppd file in the spool drivers folder serves as the marker for whether the
        /// driver is still installed.
        /// </summary>
        private static bool DriverLeft(Machine machine)
        {
            return File.Exists(machine["Windows/System32/spool/drivers/Example Printer Driver.ppd"]);
        }

        [Fact]
        public void Uninstall_removes_the_printers_devices_driver_package_monitors_key_and_files()
        {
            using (Machine machine = new Machine().WithDriver())
            {
                Uninstall(machine);

                // The substring "Example_Printer" matches both Example_Printer_1 and
                // Example_Printer_2, so any one left behind fails the check.
                Assert.DoesNotContain("Example_Printer", Machine.Shell("lpstat", "-e"));
                Assert.Empty(File.ReadAllLines(machine["Windows/Devices"]));
                Assert.False(DriverLeft(machine));
                Assert.Empty(Directory.GetFiles(machine["Windows/Inf"]));
                // This pattern covers DLLs such as ExampleLangMon.dll, which the INF test expects
                // to stay.
                Assert.Empty(Directory.GetFiles(machine.Root, "Example*.dll"));
                Assert.Null(machine.Registry(MonitorKey));
                Assert.Null(machine.Registry(UninstallKey));
                Assert.False(Directory.Exists(machine["ExamplePrinter"]));
                Assert.False(Directory.Exists(machine["Start Menu/Programs/ExamplePrinter"]));
            }
        }

        [Fact]
        public void A_queued_job_stops_the_uninstall_before_anything_is_removed()
        {
            using (Machine machine = new Machine().WithDriver())
            {
                // Disabling the queue keeps the job from lp pending instead of printing; the INF
                // only serves as a file to submit.
                Machine.Shell("cupsdisable", "Example_Printer_2");
                Machine.Shell("lp", "-d Example_Printer_2 " + machine["Windows/Inf/oem7.inf"]);

                Uninstall(machine);

                // Checking printer 1, while the job sits on printer 2, shows that no printer at
                // all was deleted.
                Assert.Contains("Example_Printer_1", Machine.Shell("lpstat", "-e"));
                // Two device lines mean both printers' entries are still there.
                Assert.Equal(2, File.ReadAllLines(machine["Windows/Devices"]).Length);
                Assert.True(DriverLeft(machine));
                Assert.NotNull(machine.Registry(UninstallKey));
                Assert.True(File.Exists(machine["ExamplePrinter/Setup.exe"]));
            }
        }

        [Fact]
        public void A_printer_list_that_fails_shows_an_error_and_not_the_success_message()
        {
            using (Machine machine = new Machine().WithDriver())
            {
                // Saved options for a printer (an instance of it, in the user's lpoptions) make
                // Mono's printer list throw in the uninstall's worker.
                Directory.CreateDirectory(machine[".cups"]);
                File.WriteAllText(machine[".cups/lpoptions"], "Dest Example_Printer_1/draft cpi=12\n");

                Uninstall(machine);

                // Both checks are needed: the error must appear and the success text must be
                // absent, since a run could print both.
                Assert.Contains("The printers could not be deleted.", machine.Output());
                Assert.DoesNotContain("has been uninstalled", machine.Output());
            }
        }

        [Fact]
        public void Without_an_INF_that_names_the_driver_the_uninstall_stops_after_the_driver()
        {
            using (Machine machine = new Machine().WithDriver())
            {
                File.Delete(machine["Windows/Inf/oem7.inf"]);
                // The new INF is of class Printer but names only "Other Printer Driver", so no INF
                // names the example driver any more.
                File.WriteAllText(machine["Windows/Inf/oem8.inf"], "[Version]\nClass=Printer\n\"Other Printer Driver\" = other.gpd\n");

                Uninstall(machine);

                Assert.DoesNotContain("Example_Printer", Machine.Shell("lpstat", "-e"));
                Assert.False(DriverLeft(machine));
                // The other driver's INF stays, and so do the language monitor DLL and the
                // uninstall key, so the steps after the driver are not run.
                Assert.True(File.Exists(machine["Windows/Inf/oem8.inf"]));
                Assert.True(File.Exists(machine["ExampleLangMon.dll"]));
                Assert.NotNull(machine.Registry(UninstallKey));
            }
        }

        [Fact]
        public void A_file_left_in_an_installed_folder_keeps_that_folder_and_the_rest_goes()
        {
            using (Machine machine = new Machine().WithDriver())
            {
                File.WriteAllText(machine["ExamplePrinter/notes.txt"], "kept");

                Uninstall(machine);

                // Only notes.txt remains, so the installed files beside it were still deleted and
                // only the folder was kept.
                Assert.Equal(new[] { machine["ExamplePrinter/notes.txt"] }, Directory.GetFileSystemEntries(machine["ExamplePrinter"]));
                Assert.Null(machine.Registry(UninstallKey));
                Assert.Null(machine.Registry(MonitorKey));
                Assert.False(Directory.Exists(machine["Start Menu/Programs/ExamplePrinter"]));
            }
        }
    }
}
