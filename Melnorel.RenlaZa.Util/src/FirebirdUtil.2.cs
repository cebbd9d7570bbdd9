/*
 * Finds and controls the local Firebird server on Windows: whether its default-instance service
 * exists and runs, where it is installed, its aliases file, starting and stopping the service, and
 * whether and in which version the client library can be loaded. InstallPath is central: it
 * requires the service to exist, searches the registry in a fixed order and caches what it finds,
 * and GetAliases and GetAlias read aliases.conf from that folder on every call. Service start and
 * stop make two attempts two seconds apart and report failure as false instead of throwing.
 */
using System;
using System.IO;

using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Melnorel.RenlaZa
{
    public class FirebirdUtil
    {
        /// <summary>
        /// Groups: platform prefix, three-part version with one digit per part, build number after
        /// any single character (the '.' is not escaped), and Firebird major.minor;
        /// "WI-V2.5.9.27139 Firebird 2.5" gives "WI", "2.5.9", "27139" and "2.5".
        /// </summary>
        public const String FB_ENGINE_VERSION_REGULAR_EXPRESSION = @"(\w+)-V([0-9]\.[0-9]\.[0-9]).(\d+) Firebird (\d+\.\d+)";
        /// <summary>
        /// Version and build without the prefix: "2.5.9.27139" gives "2.5.9" and "27139".
        /// </summary>
        public const String FB_VERSION_REGULAR_EXPRESSION = @"([0-9]\.[0-9]\.[0-9]).(\d+)";
        public const String FIREBIRD_SERVICE_NAME = "FirebirdServerDefaultInstance";
        public const String FB_CLIENT_DLL = "FBCLIENT.DLL";

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string lpLibFileName);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(int hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Creating a ServiceController does not check that the service exists; reading ServiceName
        /// does, throwing InvalidOperationException for an unknown service, which the catch turns
        /// into false.
        /// </summary>
        public Boolean HasLocalService
        {
            get
            {
                try
                {
                    using (ServiceController controller = new ServiceController(FIREBIRD_SERVICE_NAME))
                    {
                        return (!controller.ServiceName.IsNullOrTrimEmpty());
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        public Boolean HasLocalServiceRunning
        {
            get
            {
                // Checked first because reading Status of a missing service would throw, and this
                // property has no catch of its own.
                if (!this.HasLocalService) return false;
                using (ServiceController controller = new ServiceController(FIREBIRD_SERVICE_NAME))
                {
                    return (controller.Status == ServiceControllerStatus.Running);
                }
            }
        }

        /// <summary>
        /// The getter stores every result here but reuses it only when it is not blank, so a lookup
        /// that found nothing runs again on the next read.
        /// </summary>
        private string installPath;
        public string InstallPath
        {
            get
            {
                string result = string.Empty;
                // The numbered "Firebird n" log lines mark how far each lookup got, so a log shows
                // which registry step ended it.
                Util.GerarLog(TiposLog.Geral, "Firebird 1");
                // No service means no install path: an empty string is returned before the cache
                // or the registry is consulted.
                if (!HasLocalService) return result;

                Util.GerarLog(TiposLog.Geral, "Firebird 2");
                if (!installPath.IsNullOrTrimEmpty())
                { return installPath; }

                // Pass 1 reads the 64-bit registry view, pass 2 Registry.LocalMachine in the
                // process's own view; pass 2 is skipped once pass 1 has found a path.
                for (int i = 1; i <= 2; i++)
                {
                    if (!result.IsNullOrTrimEmpty())
                    { break; }

                    RegistryKey regHKLM;
                    if (i == 1)
                    {
                        Util.GerarLog(TiposLog.Geral, "Procurando chave do registro referente à instalação do Firebird de 64 bits");
                        regHKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                        if (regHKLM == null)
                        {
                            Util.GerarLog(TiposLog.Geral, "Firebird 2.1");
                            continue;
                        }
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Geral, "Procurando chave do registro referente à instalação do Firebird de 32 bits");
                        regHKLM = Registry.LocalMachine;
                        if (regHKLM == null)
                        {
                            Util.GerarLog(TiposLog.Geral, "Firebird 2.1");
                            continue;
                        }
                    }


                    Util.GerarLog(TiposLog.Geral, "Firebird 3");
                    // First source: DefaultInstance under the Firebird Server Instances key; a
                    // missing value falls back to an empty string through the GetValue default.
                    RegistryKey regKey = regHKLM.OpenSubKey(@"SOFTWARE\Firebird Project\Firebird Server\Instances");
                    if (regKey == null)
                        Util.GerarLog(TiposLog.Geral, "Firebird 3.1");
                    else
                    {
                        Util.GerarLog(TiposLog.Geral, "Firebird 4");
                        result = (string)regKey.GetValue("DefaultInstance", string.Empty);
                        regKey.Dispose();
                    }

                    Util.GerarLog(TiposLog.Geral, "Firebird 5");
                    if (result.IsNullOrTrimEmpty())
                    {
                        Util.GerarLog(TiposLog.Geral, "Firebird 6");
                        // Second source, used only when the first gave nothing: RootDirectory
                        // under the FirebirdSQL CurrentVersion key.
                        regKey = regHKLM.OpenSubKey(@"SOFTWARE\FirebirdSQL\Firebird\CurrentVersion");
                        if (regKey == null)
                            Util.GerarLog(TiposLog.Geral, "Firebird 6.1");
                        else
                        {
                            Util.GerarLog(TiposLog.Geral, "Firebird 7");
                            result = (string)regKey.GetValue("RootDirectory", string.Empty);
                            regKey.Dispose();
                        }
                        Util.GerarLog(TiposLog.Geral, "Firebird 8");
                    }

                    Util.GerarLog(TiposLog.Geral, "Firebird 9");
                    if (result.IsNullOrTrimEmpty())
                    {
                        try
                        {
                            Util.GerarLog(TiposLog.Geral, "Firebird 10");
                            using (ServiceController controller = new ServiceController(FIREBIRD_SERVICE_NAME))
                            {
                                Util.GerarLog(TiposLog.Geral, "Firebird 10");
                                // Third source: the service's ImagePath, read in the same registry
                                // view as the current pass.
                                regKey = regHKLM.OpenSubKey(String.Format(@"System\CurrentControlSet\Services\{0}", controller.ServiceName));
                                if (regKey == null)
                                    Util.GerarLog(TiposLog.Geral, "Firebird 10.1");
                                else
                                {
                                    Util.GerarLog(TiposLog.Geral, "Firebird 11");
                                    string imagePath = (string)regKey.GetValue("ImagePath", string.Empty);
                                    regKey.Dispose();
                                    Util.GerarLog(TiposLog.Geral, "Firebird 12");
                                    if (!imagePath.IsNullOrTrimEmpty())
                                    {
                                        Util.GerarLog(TiposLog.Geral, "Firebird 13");
                                        string exePath = imagePath.Trim();
                                        // A quoted ImagePath is cut at its closing quote:
                                        // "D:\FB\bin\fbserver.exe" -s (with quotes) gives
                                        // D:\FB\bin\fbserver.exe; with no closing quote everything
                                        // after the opening quote is kept.
                                        if (exePath.StartsWith("\""))
                                            exePath = exePath.Substring(1, exePath.IndexOf('"', 1) > 0 ? exePath.IndexOf('"', 1) - 1 : exePath.Length - 1);
                                        result = Path.GetDirectoryName(exePath);
                                        // A folder named bin is stepped out of, so the example
                                        // above ends as D:\FB.
                                        if (string.Equals(Path.GetFileName(result), "bin", StringComparison.OrdinalIgnoreCase))
                                            result = Path.GetDirectoryName(result);
                                        Util.GerarLog(TiposLog.Geral, "Firebird 14");
                                    }
                                }
                                Util.GerarLog(TiposLog.Geral, "Firebird 15");
                            }
                        }
                        catch
                        {
                            Util.GerarLog(TiposLog.Geral, "Firebird 16");
                            // Any failure in this source, such as a missing service, leaves the
                            // result empty instead of escaping the getter.
                            result = string.Empty;
                        }
                    }
                    // Only the key opened by OpenBaseKey is disposed; Registry.LocalMachine is a
                    // shared static instance.
                    if (i == 1)
                        regHKLM.Dispose();
                }

                Util.GerarLog(TiposLog.Geral, "Firebird 17");
                installPath = result;
                Util.GerarLog(TiposLog.Geral, "Firebird 18 - encontrado o Path: " + result);
                return result;
            }
        }

        /// <summary>
        /// Resolves a file name first against the current directory, then in each PATH folder in
        /// order; when none holds it, the bare name comes back unchanged.
        /// </summary>
        private static string getFullPathFromEnvironment(string file)
        {
            if (File.Exists(file))
                return Path.GetFullPath(file);
            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (pathEnv != null)
            {
                foreach (string folder in pathEnv.Split(';'))
                {
                    string path = Path.Combine(folder, file);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }

            return file;
        }

        public FirebirdAliases GetAliases()
        {
            // With no Firebird service InstallPath is empty and the name is taken relative to the
            // current directory; if that file is missing, the FirebirdAliases constructor throws.
            return new FirebirdAliases(Path.Combine(this.InstallPath, "aliases.conf"));
        }

        /// <summary>
        /// Reloads the aliases file on every call and returns the first match; with caseSensitive
        /// false, names are also compared after ToLower, so "DB" finds "db".
        /// </summary>
        public FirebirdAlias GetAlias(String name, bool caseSensitive)
        {
            FirebirdAlias result = null;
            foreach (FirebirdAlias alias in this.GetAliases())
            {
                if ((alias.Name == name) || ((!caseSensitive) && (alias.Name.ToLower() == name.ToLower())))
                {
                    result = alias;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Two attempts, the second after a 2-second pause. A missing service returns false at
        /// once; any exception, including Stop on an already stopped service or the 60-second
        /// WaitForStatus timing out, is swallowed and leads to the second attempt and then to
        /// false.
        /// </summary>
        public Boolean StopLocalService()
        {
            bool retorno = false;
            int tentativa = 0;
            do
            {
                retorno = false;
                tentativa++;
                if (tentativa > 1)
                    System.Threading.Thread.Sleep(2000);

                try
                {
                    if (!HasLocalService)
                    {
                        retorno = false;
                        break;
                    }

                    using (ServiceController controller = new ServiceController(FIREBIRD_SERVICE_NAME))
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 60));
                        retorno = true;
                        break;
                    }
                }
                catch { }
            } while (tentativa < 2);
            return retorno;
        }

        /// <summary>
        /// Returns true as soon as Start returns and a 200 ms pause has passed, without waiting for
        /// the Running state; HasLocalServiceRunning tells whether it got there. Start on a service
        /// that is already running throws, so that case ends as false after both attempts.
        /// </summary>
        public Boolean StartLocalService()
        {
            bool retorno = false;
            int tentativa = 0;
            do
            {
                retorno = false;
                tentativa++;
                if (tentativa > 1)
                    System.Threading.Thread.Sleep(2000);

                try
                {
                    if (!HasLocalService)
                    {
                        retorno = false;
                        break;
                    }

                    using (ServiceController controller = new ServiceController(FIREBIRD_SERVICE_NAME))
                    {
                        controller.Start();
                        System.Threading.Thread.Sleep(200);
                        retorno = true;
                        break;
                    }
                }
                catch { }
            } while (tentativa < 2);
            return retorno;
        }

        /// <summary>
        /// Tries to load the client library and releases it again right away.
        /// </summary>
        /// <returns>True if library is accessible for use, and false if library is not accessible</returns>
        public static Boolean TryLoadClientLibrary()
        {
            try
            {
                // LoadLibrary looks up the bare name through the standard Windows DLL search order
                // and signals failure with a zero handle rather than an exception.
                IntPtr hDLL = LoadLibrary(FB_CLIENT_DLL);
                Boolean result = (hDLL != IntPtr.Zero);
                if (hDLL != IntPtr.Zero)
                    FreeLibrary(hDLL);
                return result;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reports the file version of the first FBCLIENT.DLL found by getFullPathFromEnvironment;
        /// when none is found, the bare name reaches FileVersionInfo.GetVersionInfo, which throws
        /// FileNotFoundException.
        /// </summary>
        public static String ClientLibraryVersion()
        {
            return FileVersionInfo.GetVersionInfo(getFullPathFromEnvironment(FB_CLIENT_DLL)).FileVersion;
        }
    }
}
