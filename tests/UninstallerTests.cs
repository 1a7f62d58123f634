/*
 * Runs WindowsDriverUninstaller.exe directly as a launcher. One test shows it copies the installed
 * ExamplePrinter folder to ExamplePrinterUninstall, and that cancelling there leaves the printers,
 * devices and shortcut in place. The other starts it three ways it must refuse, answers each
 * message and checks that no ExamplePrinterUninstall folder was made.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class UninstallerTests
    {
        private static readonly string Uninstaller = Path.Combine(Machine.Bin, "WindowsDriverUninstaller.exe");

        [Fact]
        public void Launcher_copies_the_install_folder_to_temp_and_Cancel_there_removes_nothing()
        {
            using (Machine machine = new Machine().WithDriver())
            {
                machine.Run(Uninstaller);
                Machine.Press(Machine.Title, "Escape");
                machine.WaitForPrograms();

                foreach (string file in new[] { "Setup.exe", "Setup.xml", "WindowsDriverUninstaller.exe", "en/UIData.xml" })
                {
                    // Each copied file must match its installed original byte for byte.
                    Assert.Equal(File.ReadAllBytes(machine["ExamplePrinter/" + file]), File.ReadAllBytes(machine["ExamplePrinterUninstall/" + file]));
                }
                Assert.True(File.Exists(machine["Start Menu/Programs/ExamplePrinter/Uninstall Example Printer.lnk"]));
                // The printers and both device lines remain because Escape cancelled before
                // anything was removed.
                Assert.Contains("Example_Printer_1", Machine.Shell("lpstat", "-e"));
                Assert.Equal(2, File.ReadAllLines(machine["Windows/Devices"]).Length);
            }
        }

        [Fact]
        public void Launcher_stops_with_a_message_without_UIData_for_a_user_and_under_an_at_sign()
        {
            using (Machine machine = new Machine())
            {
                machine.Run(Path.Combine(Machine.Bin, "Setup.exe"), "Install");
                // The folder name contains an at sign, the case the test name requires the
                // launcher to refuse.
                string bare = machine["bare"], at = machine["media@1"];
                foreach (string folder in new[] { bare, at, at + "/en" }) Directory.CreateDirectory(folder);
                File.Copy(Uninstaller, Path.Combine(bare, "WindowsDriverUninstaller.exe"));
                File.Copy(Uninstaller, Path.Combine(at, "WindowsDriverUninstaller.exe"));
                File.Copy(Path.Combine(Machine.Bin, "en/UIData.xml"), Path.Combine(at, "en/UIData.xml"));

                // This copy has no en/UIData.xml beside it, and its message is answered under the
                // title "Windows Driver Uninstaller" rather than Machine.Title.
                machine.Start(Path.Combine(bare, "WindowsDriverUninstaller.exe"));
                Machine.Press("Windows Driver Uninstaller", "Return");
                machine.WaitForPrograms();
                // The third argument, "65534", is passed as it stands.
                machine.Start(Uninstaller, "", "65534");
                Machine.Press(Machine.Title, "Return");
                machine.WaitForPrograms();
                machine.Start(Path.Combine(at, "WindowsDriverUninstaller.exe"));
                Machine.Press(Machine.Title, "Return");
                machine.WaitForPrograms();

                // None of the three starts made the copy folder.
                Assert.False(Directory.Exists(machine["ExamplePrinterUninstall"]));
            }
        }
    }
}
