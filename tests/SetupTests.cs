/*
 * Runs Setup.exe on a fresh machine and checks its two modes. With "Install" it copies files,
 * makes the Start menu shortcut and writes the uninstall registry key. With any other argument it
 * makes nothing. One test builds its own media folder with a custom Setup.xml to exercise numbered
 * elements, backslash markers and ";;;" parts. Shortcuts are read back as "Name=value" lines, and
 * registry values as "type:value" strings.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class SetupTests
    {
        private static readonly string Setup = Path.Combine(Machine.Bin, "Setup.exe");
        /// <summary>
        /// Ends in a backslash so each test appends only the subkey name.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        [Fact]
        public void Install_copies_the_files_makes_the_shortcut_and_writes_the_uninstall_key()
        {
            using (Machine machine = new Machine())
            {
                // Exit code 0 is required, not only the files it makes.
                Assert.Equal(0, machine.Run(Setup, "Install"));

                foreach (string file in new[] { "Setup.exe", "Setup.xml", "WindowsDriverUninstaller.exe", "en/UIData.xml" })
                {
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Machine.Bin, file)), File.ReadAllBytes(machine["ExamplePrinter/" + file]));
                }
                // Paths in the shortcut stay relative to the machine, for example the target
                // ExamplePrinter/Setup.exe.
                Assert.Equal(new[]
                {
                    "TargetPath=ExamplePrinter/Setup.exe", "Arguments=Uninstall", "WorkingDirectory=ExamplePrinter",
                    "WindowStyle=1", "IconLocation=ExamplePrinter/Setup.exe,0",
                }, File.ReadAllLines(machine["Start Menu/Programs/ExamplePrinter/Uninstall Example Printer.lnk"]));
                var values = machine.Registry(UninstallKey + "ExamplePrinter");
                Assert.Equal("string:Example Printer Driver", values["DisplayName"]);
                Assert.Equal("string:ExamplePrinter/Setup.exe Uninstall", values["UninstallString"]);
                // InstallDate must equal today's date in yyyyMMdd form.
                Assert.Equal("string:" + DateTime.Now.ToString("yyyyMMdd"), values["InstallDate"]);
                Assert.Equal("int:1", values["NoModify"]);
                Assert.Equal("int:1", values["NoRepair"]);
            }
        }

        [Fact]
        public void Without_the_argument_Install_or_Uninstall_nothing_is_made()
        {
            using (Machine machine = new Machine())
            {
                machine.Run(Setup);
                // Lowercase "install" also makes nothing, so the argument must match "Install"
                // exactly.
                machine.Run(Setup, "install");
                machine.WaitForPrograms();

                Assert.False(Directory.Exists(machine["ExamplePrinter"]));
                // No Registry folder means not a single registry value was written.
                Assert.False(Directory.Exists(machine["Registry"]));
                Assert.Empty(Directory.GetFileSystemEntries(machine["Start Menu/Programs"]));
            }
        }

        [Fact]
        public void Install_follows_the_numbering_the_backslash_markers_and_the_parts()
        {
            using (Machine machine = new Machine())
            {
                string media = machine["media"];
                Directory.CreateDirectory(media);
                File.Copy(Setup, Path.Combine(media, "Setup.exe"));
                // Setup.exe and its interop DLL are copied beside the custom Setup.xml so that
                // this run reads that XML.
                File.Copy(Path.Combine(Machine.Bin, "Interop.IWshRuntimeLibrary.dll"), Path.Combine(media, "Interop.IWshRuntimeLibrary.dll"));
                // MakeFolder3 follows a gap after MakeFolder1, and C must not be created. The odd
                // Shortcut entries name shortcuts and the even ones hold targets. Two ";;;" parts
                // join into the target with ';' and leave the arguments empty. With three parts
                // the third becomes the arguments. A Redistory value with a third part ignores
                // that part.
                File.WriteAllText(Path.Combine(media, "Setup.xml"), @"<Setup>
  <MakeFolder><MakeFolder0>A</MakeFolder0><MakeFolder1>A/B</MakeFolder1><MakeFolder3>C</MakeFolder3></MakeFolder>
  <FromCopyFile><FromCopyFile0>Setup.xml</FromCopyFile0></FromCopyFile>
  <ToCopyFile><ToCopyFile0>A/B</ToCopyFile0></ToCopyFile>
  <Shortcut><Shortcut0>\Menu</Shortcut0>
    <Shortcut1>Menu/One</Shortcut1><Shortcut2>A/one.exe;;;two.exe</Shortcut2>
    <Shortcut3>Menu/Two</Shortcut3><Shortcut4>A/two.exe;;;x;;;/s</Shortcut4></Shortcut>
  <Redistory><Redistory0>Key</Redistory0><Redistory1>Path;;;\A/one.exe</Redistory1>
    <Redistory2>Date;;;CurrentDate2</Redistory2><Redistory3>Plain;;;value;;;unused</Redistory3></Redistory>
</Setup>");
                // The source is made read-only so the copy can be checked for a cleared ReadOnly
                // attribute.
                File.SetAttributes(Path.Combine(media, "Setup.xml"), FileAttributes.ReadOnly);

                machine.Run(Path.Combine(media, "Setup.exe"), "Install");

                Assert.True(Directory.Exists(machine["A/B"]));
                Assert.False(Directory.Exists(machine["C"]));
                Assert.Equal((FileAttributes)0, File.GetAttributes(machine["A/B/Setup.xml"]) & FileAttributes.ReadOnly);
                string[] one = File.ReadAllLines(machine["Start Menu/Programs/Menu/One.lnk"]);
                Assert.Equal(new[] { "TargetPath=A/one.exe;two.exe", "Arguments=" }, new[] { one[0], one[1] });
                string[] two = File.ReadAllLines(machine["Start Menu/Programs/Menu/Two.lnk"]);
                Assert.Equal(new[] { "TargetPath=A/two.exe;x", "Arguments=/s" }, new[] { two[0], two[1] });
                var values = machine.Registry(UninstallKey + "Key");
                // The "\" marker on "\A/one.exe" gives "A/one.exe" followed by a trailing space.
                Assert.Equal("string:A/one.exe ", values["Path"]);
                // "CurrentDate2" is replaced by today's date in yyyyMMdd form.
                Assert.Equal("string:" + DateTime.Now.ToString("yyyyMMdd"), values["Date"]);
                Assert.Equal("string:value", values["Plain"]);
            }
        }

        [Fact]
        public void Uninstall_starts_the_uninstaller_in_its_own_folder()
        {
            using (Machine machine = new Machine())
            {
                machine.Run(Setup, "Install");

                machine.Run(machine["ExamplePrinter/Setup.exe"], "Uninstall");
                // Escape cancels the uninstaller's window, so only the copy step has run.
                Machine.Press(Machine.Title, "Escape");
                machine.WaitForPrograms();

                Assert.True(File.Exists(machine["ExamplePrinterUninstall/WindowsDriverUninstaller.exe"]));
                // The key stays because nothing was uninstalled after the cancel.
                Assert.NotNull(machine.Registry(UninstallKey + "ExamplePrinter"));
            }
        }
    }
}
