/*
 * Collects helpers used across the library: paths of the entry executable, and dotted version
 * comparison used by SbaCcf's transport check. It also reads and writes the registry through full
 * key paths, checks or starts a Windows service, and finds a process owned by the current user
 * through WMI. The UTF-8 and UTF-16 conversions between strings and bytes serve conversation
 * traffic.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Management;
using System.Diagnostics;
using System.Globalization;

namespace Intel.SBA.SbaCcf
{
    public static class Utils
    {
        public static string GetCurrentExecutableFile()
        {
            // GetEntryAssembly is null when managed code is hosted from unmanaged code, and these
            // four helpers then throw NullReferenceException.
            return Assembly.GetEntryAssembly().Location;
        }
        public static string GetCurrentExecutableName()
        {
            return Path.GetFileName(Assembly.GetEntryAssembly().Location);
        }
        public static string GetCurrentExecutablePath()
        {
            return Path.GetFullPath(Assembly.GetEntryAssembly().Location);
        }
        
        public static string GetCurrentExecutableDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }
        
        /// <summary>
        /// Pads and cleans both strings before parsing: empty becomes 0, a single number gets .0,
        /// and any character other than a digit or dot becomes 0. Examples: 3 against 2.5 becomes
        /// 3.0 against 2.5 and returns positive, and 2.5b becomes 2.50, minor 50, so it ranks above
        /// 2.6. Input such as 1..2, or more than four parts, still makes Version throw.
        /// </summary>
        public static int CompareVersions(string ver01, string ver02)
        {
            var re = new Regex(@"[^0-9.]");
            if (String.IsNullOrEmpty(ver01))
            {
                ver01 = "0";
            }
            if (ver01.IndexOf('.') < 0)
            {
                ver01 += ".0";
            }
            if (String.IsNullOrEmpty(ver02))
            {
                ver02 = "0";
            }
            if (ver02.IndexOf('.') < 0)
            {
                ver02 += ".0";
            }
            var x = re.Replace(ver01, "0");
            var y = re.Replace(ver02, "0");
            
            var xver = new Version(x);
            var yver = new Version(y);
            
            // Only the sign matters: negative, zero or positive as ver01 is lower than, equal to
            // or higher than ver02.
            return xver.CompareTo(yver);
        }
        
        /// <summary>
        /// hive must be a full root name such as HKEY_LOCAL_MACHINE. A missing key or value, or any
        /// exception, gives null.
        /// </summary>
        public static string GetRegKey(string hive, string key, string name)
        {
            string regKey = hive + "\\" + key;
            string res = null;
            try
            {
                object val = Microsoft.Win32.Registry.GetValue(regKey, name, null);
                if (val != null)
                {
                    res = val.ToString();
                }
            }
            catch (System.Exception)
            {
            }
            return res;
        }
        
        /// <summary>
        /// Registry.SetValue creates the key if needed and stores a string value; any failure
        /// returns false.
        /// </summary>
        public static bool SetRegKeyString(string hive, string key, string name, string value)
        {
            bool res = true;
            string regKey = hive + "\\" + key;
            try
            {
                Microsoft.Win32.Registry.SetValue(regKey, name, value);
            }
            catch (System.Exception)
            {
                res = false;
            }
            return res;
        }

        public static bool ServiceIsRunning(string name, string display, bool reStart)
        {
            // Forwards with mode 1, start if not running.
            return ServiceIsRunning(name, display, 1);
        }
        /// <summary>
        /// Only the first service matching by service name or display name is examined. Example
        /// with mode 2 on a running service: it is stopped, then re-read after a 200 ms pause, and
        /// if it still reports running no start is attempted. Otherwise it is started and polled up
        /// to ten times at 100 ms intervals, about one second, before the final state is returned.
        /// </summary>
        public static bool ServiceIsRunning(string name, string display, int reStart)
        {
            bool isRunning = false;
            ServiceController[] theServices = ServiceController.GetServices();
            foreach (ServiceController svc in theServices)
            {
                if (svc.ServiceName == name || svc.DisplayName == display)
                {
                    // reStart is 0, 1 or 2. 
                    //  if 0, just return current state
                    //  if 1, start if not started
                    //  if 2, stop then start
                    isRunning = svc.Status == ServiceControllerStatus.Running;
                    if (reStart == 2)
                    {
                        if (isRunning)
                        {
                            try
                            {
                                svc.Stop();
                                System.Threading.Thread.Sleep(200);
                            }
                            catch (System.Exception)
                            {
                            }
                            svc.Refresh();
                            isRunning = svc.Status == ServiceControllerStatus.Running;
                        }
                    }
                    // Mode 0, or a service that is already running, returns the current state
                    // without starting it.
                    if (isRunning || reStart == 0)
                    {
                        break;
                    }
                    try
                    {
                        svc.Start();
                    }
                    catch (System.Exception)
                    {
                    }
                    for (int i = 0; i < 10; i++)
                    {
                        svc.Refresh();
                        isRunning = svc.Status == ServiceControllerStatus.Running; 
                        if (isRunning)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                    break;
                }
            }
            // Every ServiceController from GetServices is disposed, whether it matched or not.
            Array.ForEach(theServices, svc => svc.Dispose());
            return isRunning;
        }
        
        public static bool ProcessIsRunning(string name)
        {
            return ProcessIsRunning(name, 0);
        }
        /// <summary>
        /// With match 1, name may appear anywhere in the process name; otherwise it must equal it,
        /// ignoring case either way. A matching process counts only if CheckProcessOwner finds an
        /// instance owned by the current user; otherwise the scan continues.
        /// </summary>
        public static bool ProcessIsRunning(string name, int match) // match = 0 exact, match = 1 contains
        {
            bool isRunning = false;

            Process[] procList = Process.GetProcesses();
            string compareString;

            foreach (var proc in procList)
            {
                compareString = proc.ProcessName;

                if (match == 1)
                {
                    isRunning = compareString.IndexOf(name, 0, StringComparison.InvariantCultureIgnoreCase) >= 0;
                }
                else
                {
                    isRunning = string.Compare(name, compareString, true, CultureInfo.InvariantCulture) == 0;
                }

                if (isRunning)
                {
                    // Additional security check: the process is running, but, is it running as the same
                    // user that this process is running as? If so, then we can start it - otherwise, it will hang
                    if (CheckProcessOwner(compareString, Environment.UserName))
                    {
                        break;
                    }
                    isRunning = false;
                }
            }
            return isRunning;
        }
        
        /// <summary>
        /// Queries WMI for processes named processName.exe, escaping backslashes and quotes for the
        /// WQL string literal. It returns true as soon as GetOwner succeeds (result 0) with a user
        /// name equal to userName; the domain in argList[1] is not compared.
        /// </summary>
        public static bool CheckProcessOwner(string processName, string userName)
        {
            string query = processName + ".exe";
            string escapedQuery = query.Replace("\\", "\\\\").Replace("\"", "\\\"");
            
            //Define selection criteria for WQL Select query
            string wmiQuery = @"Select * from Win32_Process Where Name = """ + escapedQuery + @"""";

            var searcher = new ManagementObjectSearcher(wmiQuery);
            var results = searcher.Get();

            foreach (ManagementObject objManagement in results)
            {
                string[] argList = { string.Empty, string.Empty };
                int returnVal = Convert.ToInt32(objManagement.InvokeMethod("GetOwner", argList));
                if (returnVal == 0 && argList[0] == userName)
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// String to UTF bytes
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] string2bytes(string str)
        {
            // Shared UTF8Encoding, which emits no byte order mark and decodes invalid bytes to
            // replacement characters rather than throwing.
            return theEncoding.GetBytes(str);
        }

        /// <summary>
        /// UTF chars bytes to string
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string bytes2string(byte[] bytes)
        {
            return theEncoding.GetString(bytes);
        }

        /// <summary>
        /// Copy a byte buffer
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="numBytes"></param>
        /// <returns></returns>
        public static byte[] copyBytes(byte[] bytes, int numBytes)
        {
            // numBytes must not exceed bytes.Length, or BlockCopy throws.
            byte[] copy = new byte[numBytes];
            Buffer.BlockCopy(bytes, 0, copy, 0, numBytes);
            return copy;
        }
        
        /// <summary>
        /// Unicode/UTF16 byte array to string
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="numBytes"></param>
        /// <returns></returns>
        public static string bytes2stringU(byte[] bytes, int numBytes)
        {
            // Copies raw bytes into chars in machine byte order, so numBytes should be even. For
            // example, 6 bytes give 3 chars, while 5 bytes give a 2-char array that cannot hold 5
            // bytes, so BlockCopy throws.
            char[] longCharArr = new char[numBytes / 2];
            Buffer.BlockCopy(bytes, 0, longCharArr, 0, numBytes);
            return new String(longCharArr);
        }
        
        public static string bytes2stringU(byte[] bytes)
        {
            return bytes2stringU(bytes, bytes.Length);
        }
        
        static System.Text.UTF8Encoding theEncoding = new System.Text.UTF8Encoding();
    }
}
