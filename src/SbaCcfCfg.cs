/*
 * Registers and unregisters the app as a dashboard gadget, and finds and starts the dashboard
 * executable. The gadget is named by the app type id the transport reports, wrapped in braces.
 * That name serves both as a subkey under HKEY_LOCAL_MACHINE and as the base name of the
 * description and icon files under the common application data folder. Every public method turns
 * failures into a false or empty result instead of throwing.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;
using System.Reflection;

namespace Intel.SBA.SbaCcf
{
    public static class SbaCcfCfg
    {
        private const string CcfRegPath = @"SOFTWARE\Intel\STC\Gadgets";
        private const string CcfGadgetPath = @"Intel\STC\Gadgets";
        private const string MinTliVersion = "2.5";
        
        private const string SbaCcfResourcesDll = "SbaCcfResources.dll";
        private const string SbaCcfGadgetDescriptionFile = "SbaCcfGadgetDescription.txt";
        private const string SbaCcfGadgetIconFile = "SbaCcfGadgetIcon.png";
        
        private const string SbaCcfGadgetDescriptionFileOutExt = ".xml";
        private const string SbaCcfGadgetIconFileOutExt = ".png";

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// True only when the subkey exists and can be opened for reading; a throw from the
        /// transport lookup or the registry also gives false.
        /// </summary>
        public static bool IsSbaRegistryToCcf()
        {
            try
            {
                string cleanGUID = GadgetName();
                var registryKey = Registry.LocalMachine.OpenSubKey(CcfRegPath + "\\" + cleanGUID);
                if (registryKey == null)
                {
                    return false;
                }
                registryKey.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates this app's key and writes the gadget description and icon, taken from
        /// SbaCcfResources.dll beside this assembly, into the common application data folder.
        /// </summary>
        public static bool RegisterSbaIntoCcf()
        {
            // Needs write access to HKEY_LOCAL_MACHINE. If a later step fails, the subkey stays
            // created while false is returned.
            try
            {
                string cleanGUID = GadgetName();
                Registry.LocalMachine.CreateSubKey(CcfRegPath + "\\" + cleanGUID).Close();
                // CodeBase rather than Location, which a host that shadow-copies points elsewhere.
                string thisDll = new Uri(typeof(SbaCcfCfg).Assembly.CodeBase).LocalPath;
                Assembly resources = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(thisDll), SbaCcfResourcesDll));
                // GadgetFile with an empty name yields the gadget folder itself, created here
                // because File.Create does not create directories.
                Directory.CreateDirectory(GadgetFile(""));
                WriteResource(resources, SbaCcfGadgetDescriptionFile, GadgetFile(cleanGUID + SbaCcfGadgetDescriptionFileOutExt));
                WriteResource(resources, SbaCcfGadgetIconFile, GadgetFile(cleanGUID + SbaCcfGadgetIconFileOutExt));
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// DeleteSubKey throws when the subkey is missing, which returns false before either file
        /// is deleted. File.Delete itself ignores missing files.
        /// </summary>
        public static bool UnregistrySbaFromCcf()
        {
            try
            {
                string cleanGUID = GadgetName();
                Registry.LocalMachine.DeleteSubKey(CcfRegPath + "\\" + cleanGUID);
                File.Delete(GadgetFile(cleanGUID + SbaCcfGadgetDescriptionFileOutExt));
                File.Delete(GadgetFile(cleanGUID + SbaCcfGadgetIconFileOutExt));
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The app type id from the transport, wrapped in braces: the subkey and file name.
        /// </summary>
        private static string GadgetName()
        {
            return "{" + SbaCcf.Instance.AppData("APP_TYPE_ID") + "}";
        }

        /// <summary>
        /// Joins three parts: the common application data folder, the gadget folder, then the file
        /// name.
        /// </summary>
        private static string GadgetFile(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CcfGadgetPath, name);
        }

        private static void WriteResource(Assembly resources, string resource, string file)
        {
            // GetManifestResourceStream returns null for an unknown resource name, which makes
            // CopyTo throw and the caller return false. File.Create overwrites an existing file.
            using (Stream from = resources.GetManifestResourceStream(resource))
            using (Stream to = File.Create(file))
            {
                from.CopyTo(to);
            }
        }

        public static bool RunCcfDashboard(bool taskTrayOnly)
        {
            try
            {
                string ccfFile = CcfExeFullName();
                if (!string.IsNullOrEmpty(ccfFile))
                {
                    ProcessStartInfo psi = new ProcessStartInfo(ccfFile);
                    if (taskTrayOnly)
                    {
                        psi.Arguments = "tasktrayonly";
                    }
                    Process.Start(psi);

                    // make sure Ccf is showing
                    Thread.Sleep(1000);
                    // The one-second pause gives the new process time to appear. The search uses
                    // the executable name without extension, and the first match is brought
                    // forward; its MainWindowHandle is zero until it shows a main window.
                    var ccfProcess = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ccfFile));
                    if (ccfProcess.Any())
                    {
                        SetForegroundWindow(ccfProcess[0].MainWindowHandle);
                    }
                    // True once the process was started, whether or not it reached the foreground.
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsCcfInstalled()
        {
            string ccfFile = CcfExeFullName();
            if (!string.IsNullOrEmpty(ccfFile))
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Reads the install folder from a registry value under HKEY_LOCAL_MACHINE and prefers the
        /// newer executable name over the older. It returns empty when neither file exists or the
        /// key or value is missing, because the resulting null dereference lands in the empty
        /// catch.
        /// </summary>
        private static string CcfExeFullName()
        {
            string fqn = string.Empty;
            string oldExeName = "ccdash.exe";
            string newExeName = "IntelConnectCenter.exe";
            try
            {
                const string ccdRegKeyLoc = @"Software\Intel\WirelessCCD";

                // get registry key
                string binDir;

                RegistryKey ccdKey = Registry.LocalMachine.OpenSubKey(ccdRegKeyLoc);

                binDir = ccdKey.GetValue("PROSetBinDir").ToString();
                ccdKey.Close();

                string tryFile;
                
                // first newExeName
                tryFile = binDir + newExeName;
                // binDir is concatenated directly, so the registry value must end with a path
                // separator for the file to be found.
                if (File.Exists(tryFile))
                {
                    fqn = tryFile;
                }
                else
                {
                    tryFile = binDir + oldExeName;
                    if (File.Exists(tryFile))
                    {
                        fqn = tryFile;
                    }
                }
            }
            catch
            {
            }
            return fqn;
        }
    }
}
