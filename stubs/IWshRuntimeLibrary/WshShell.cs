// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary), a COM server that is
// not on this machine. It holds only what Setup's Main.MakeShortcut calls. Save writes the
// shortcut as plain "Name=value" text, not in the Windows .lnk format.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        int WindowStyle { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShellClass : WshComObject
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    /// <summary>
    /// Creating an object of a class derived from this one makes the runtime call ole32's
    /// CoCreateInstance, so the shell and the shortcut count as COM objects for
    /// Marshal.ReleaseComObject.
    /// </summary>
    [ComImport, Guid("5B8A3C1E-6F2D-4E7A-9C41-2D7E0B6A9F13")]
    public class WshComObject
    {
    }

    public class WshShortcut : WshComObject, IWshShortcut
    {
        private readonly string _fullName;

        public WshShortcut(string fullName)
        {
            _fullName = fullName;
        }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public int WindowStyle { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            File.WriteAllLines(_fullName, new[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory,
                "WindowStyle=" + WindowStyle,
                "IconLocation=" + IconLocation,
            });
        }
    }
}
