/*
 * Reads the InstallDir value through mR, rooted at HKLM, and starts regsvr32 to register gssf.ax
 * from that folder silently; any exception message goes to actlog.txt beside the executable.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows.Forms;

namespace PostInstall
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                ZuModReg.ModifyRegistry mR = new ZuModReg.ModifyRegistry(Registry.LocalMachine);
                string reg_path = Environment.SystemDirectory + @"\regsvr32.exe";
                string mini_path = mR.Read("InstallDir");
                // The folder is joined to the file name with no separator, so InstallDir must end
                // in a backslash; the quotes keep spaces in the path together.
                Process.Start(reg_path, " /s \"" + mini_path + "gssf.ax\"");
            }
            catch (System.Exception e)
            {
                // WriteAllText replaces any earlier log, so only the latest error is kept.
                File.WriteAllText(Path.Combine(Application.StartupPath, "actlog.txt"), e.Message);
            }
        }
    }
}
