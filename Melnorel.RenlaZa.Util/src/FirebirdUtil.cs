/*
 * Finds and controls a local Firebird server through the Windows service controller, the registry
 * and the client library. The install folder comes from the registry and is cached in a field
 * after the first lookup that finds it. The alias lookups read their config file from that folder.
 * Start and stop each make up to two tries against the same fixed service name. Two static checks
 * load the client library or read its file version, and need no instance state.
 */
using Microsoft.Win32;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa
{
	public class FirebirdUtil
	{
		/// <summary>
		/// Holds the folder found by InstallPath. It stays null until the first lookup, and an
		/// empty result is cached too, so a failed lookup does not short-circuit the next call.
		/// </summary>
		private string installPath = null;
		
		public const string FB_ENGINE_VERSION_REGULAR_EXPRESSION = @"(\w+)-V([0-9]\.[0-9]\.[0-9]).(\d+) Firebird (\d+\.\d+)";
		public const string FB_VERSION_REGULAR_EXPRESSION = @"([0-9]\.[0-9]\.[0-9]).(\d+)";
		public const string FIREBIRD_SERVICE_NAME = "FirebirdServerDefaultInstance";
        /// <summary>
        /// LoadLibrary resolves this bare name by the Windows DLL search order.
        /// ClientLibraryVersion instead resolves it through getFullPathFromEnvironment, so the two
        /// can find different files.
        /// </summary>
        public const string FB_CLIENT_DLL = "FBCLIENT.DLL";

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string lpLibFileName);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(int hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

		/// <summary>
		/// True if Firebird is installed on this machine.
		/// </summary>
		public bool HasLocalService
		{
			get
			{
                // Building a ServiceController does not query the service; reading ServiceName
                // throws when no such service exists, and the catch turns that into false.
                try
                {
                    using (ServiceController sc = new ServiceController(FIREBIRD_SERVICE_NAME))
                        return !sc.ServiceName.IsNullOrTrimEmpty();
                }

                catch
                {
                    return false;
                }
			}
		}

		/// <summary>
		/// True if Firebird is running on this machine.
		/// </summary>
		public bool HasLocalServiceRunning
		{
			get
			{
				// This guard keeps the Status read below from throwing for an absent service.
				if (!HasLocalService)
					return false;

				using (ServiceController sc =
					new ServiceController(FIREBIRD_SERVICE_NAME))
					return sc.Status == ServiceControllerStatus.Running;
			}
		}

		/// <summary>
		/// Install Path for Firebird, if Firebird is installed on this machine.
		/// Empty string is returned if Firebird is not installed.
		/// </summary>
		public string InstallPath
		{
			get
			{
				string _path = string.Empty;

                Util.GerarLog(TiposLog.Geral, "Firebird 1");

				if (!HasLocalService)
					return _path;

                Util.GerarLog(TiposLog.Geral, "Firebird 2");

				if (!installPath.IsNullOrTrimEmpty())
					return installPath;

				// Pass 1 reads the 64-bit registry view and pass 2 the process's default view.
				// Each pass tries three sources in turn: the Instances DefaultInstance value, then
				// RootDirectory, then the service's ImagePath. The check above ends the loop once
				// a pass has found a path.
				for (int i = 1; i <= 2; i++ )
				{
					if (!_path.IsNullOrTrimEmpty())
						break;

					RegistryKey localMachine;
					
					//64 bits
                    if (i == 1)
					{
                        Util.GerarLog(TiposLog.Geral, "Procurando chave do registro referente à instalação do Firebird de 64 bits");

                        localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                        if (localMachine == null)
                        {
                            Util.GerarLog(TiposLog.Geral, "Firebird 2.1");
                            continue;
                        }
					}
					else //32bits
					{
                        Util.GerarLog(TiposLog.Geral, "Procurando chave do registro referente à instalação do Firebird de 32 bits");

                        localMachine = Registry.LocalMachine;

                        if (localMachine == null)
						{
                            Util.GerarLog(TiposLog.Geral, "Firebird 2.1");
                            continue;
						}
					}

                    Util.GerarLog(TiposLog.Geral, "Firebird 3");

                    RegistryKey rkInstances = localMachine.OpenSubKey(@"SOFTWARE\Firebird Project\Firebird Server\Instances");

					if (rkInstances == null)
                    {
                        Util.GerarLog(TiposLog.Geral, "Firebird 3.1");
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Geral, "Firebird 4");
                        _path = (string)rkInstances.GetValue("DefaultInstance", string.Empty);
                        rkInstances.Close();
                    }

					Util.GerarLog(TiposLog.Geral, "Firebird 5");
					if (_path.IsNullOrTrimEmpty())
					{
                        Util.GerarLog(TiposLog.Geral, "Firebird 6");
                        rkInstances = localMachine.OpenSubKey(@"SOFTWARE\FirebirdSQL\Firebird\CurrentVersion");

						if (rkInstances == null)
                        {
                            Util.GerarLog(TiposLog.Geral, "Firebird 6.1");
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.Geral, "Firebird 7");
                            _path = (string)rkInstances.GetValue("RootDirectory", string.Empty);
                            rkInstances.Close();
                        }

                        Util.GerarLog(TiposLog.Geral, "Firebird 8");
					}

                    Util.GerarLog(TiposLog.Geral, "Firebird 9");

					if (_path.IsNullOrTrimEmpty())
					{
						try
						{
                            Util.GerarLog(TiposLog.Geral, "Firebird 10");

							using (ServiceController sc = new ServiceController(FIREBIRD_SERVICE_NAME))
							{
                                Util.GerarLog(TiposLog.Geral, "Firebird 10");
                                // ServiceName is read here and inside the try, so a missing
                                // service falls into the catch and the path stays empty.
                                rkInstances = localMachine.OpenSubKey(
									string.Format(@"System\CurrentControlSet\Services\{0}", sc.ServiceName));

                                if (rkInstances == null)
                                {
                                    Util.GerarLog(TiposLog.Geral, "Firebird 10.1");
                                }
                                else
                                {
                                    Util.GerarLog(TiposLog.Geral, "Firebird 11");
                                    string imagePath = (string)rkInstances.GetValue("ImagePath", string.Empty);
                                    rkInstances.Close();
                                    Util.GerarLog(TiposLog.Geral, "Firebird 12");

                                    if (!imagePath.IsNullOrTrimEmpty())
                                    {
                                        Util.GerarLog(TiposLog.Geral, "Firebird 13");
                                        // The quoted case is trimmed to the text between the
                                        // quotes. Example: "C:\Fb\bin\server.exe" -s gives
                                        // C:\Fb\bin\server.exe, whose directory is C:\Fb\bin. Its
                                        // last part is bin, so the result is C:\Fb. With no
                                        // closing quote, the rest after the opening quote is kept.
                                        string exePath = imagePath.Trim();
                                        if (exePath.StartsWith("\""))
                                            exePath = exePath.Substring(1, exePath.IndexOf('"', 1) > 0 ? exePath.IndexOf('"', 1) - 1 : exePath.Length - 1);
                                        _path = Path.GetDirectoryName(exePath);
                                        if (string.Equals(Path.GetFileName(_path), "bin", StringComparison.OrdinalIgnoreCase))
                                            _path = Path.GetDirectoryName(_path);
                                        Util.GerarLog(TiposLog.Geral, "Firebird 14");
                                    }
                                }

                                Util.GerarLog(TiposLog.Geral, "Firebird 15");
							}
						}
						catch
						{
                            Util.GerarLog(TiposLog.Geral, "Firebird 16");
							// Any failure in the ImagePath step leaves the path empty, so the
							// 32-bit pass still runs.
							_path = string.Empty;
						}
					}

					// Only the key opened by OpenBaseKey is disposed. Registry.LocalMachine is the
					// process-wide static key and stays open.
					if (i == 1)
						localMachine.Dispose();
				}

                Util.GerarLog(TiposLog.Geral, "Firebird 17");

				installPath = _path;

                Util.GerarLog(TiposLog.Geral, "Firebird 18 - encontrado o Path: " + _path);

				return _path;
			}
		}

		/// <summary>
		/// Checks the name as given (relative to the current directory), then each PATH entry in
		/// order. An unresolved name is returned unchanged, so the caller receives a plain file
		/// name.
		/// </summary>
		private static string getFullPathFromEnvironment(string file)
		{
			if (File.Exists(file))
				return Path.GetFullPath(file);

			string value = Environment.GetEnvironmentVariable("PATH");

			if (value != null)
			{
				foreach (string p in value.Split(';'))
				{
					string fullPath = Path.Combine(p, file);
					if (File.Exists(fullPath))
						return fullPath;
				}
			}

			return file;
		}

		/// <summary>
		/// Checks aliases.conf and then databases.conf in the install folder. The loop does not
		/// stop at the first file found, so when both exist databases.conf wins. An empty
		/// InstallPath makes both names relative to the current directory. The exception is thrown
		/// whenever neither file exists.
		/// </summary>
		public FirebirdAliases GetAliases()
		{
			FirebirdAliases fa = null;
			string suffix = ".conf";
			List<string> fileNameCandidates = new List<string>
			{
				"aliases",
				"databases"
			};

			foreach (string fileNamePreffix in fileNameCandidates)
			{
                string newFile = Path.Combine(InstallPath, fileNamePreffix + suffix);

				if (!File.Exists(newFile))
					continue;

				fa = new FirebirdAliases(newFile);
			}

			if (fa == null)
			{
				throw new Exception("Firebird is not installed.");
			}

			return fa;
		}

		/// <summary>
		/// Returns the first alias, in enumeration order, that matches exactly or, when
		/// caseSensitive is false, matches after ToLower on both names. It returns null if none
		/// matches; exceptions from GetAliases propagate.
		/// </summary>
		public FirebirdAlias GetAlias(string name, bool caseSensitive)
		{
			FirebirdAlias fa = null;
			FirebirdAliases aliases = this.GetAliases();
			foreach (FirebirdAlias alias in aliases)
			{
				if (alias.Name == name ||
					(!caseSensitive && alias.Name.ToLower() == name.ToLower()))
				{
					fa = alias;
					break;
				}
			}
			return fa;
		}

		/// <summary>
		/// Makes at most two attempts, with a 2-second pause before the second. A missing service
		/// ends it at once with false. An exception, such as from stopping a service that is
		/// already stopped or from the 60-second wait timing out, is swallowed and retried; a
		/// second failure returns false.
		/// </summary>
		public bool StopLocalService()
		{
			bool success = false;
			int attemptCount = 0;

			do
			{
				success = false;
				attemptCount++;

				if (attemptCount > 1)
					Thread.Sleep(2000);

				try
				{
					if (!HasLocalService)
					{
						success = false;
						break;
					}

                    using (ServiceController sc = new ServiceController(FIREBIRD_SERVICE_NAME))
					{
						sc.Stop();
						sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 60));
						success = true;
						break;
					}
				}
				catch
				{
					//Retenta...
				}
			}
			while (attemptCount < 2);

			return success;
		}

		/// <summary>
		/// Uses the same two-try scheme as StopLocalService, but does not wait for the Running
		/// status. After the 200 ms pause, true means only that Start did not throw.
		/// </summary>
		public bool StartLocalService()
		{
            bool success = false;
            int attemptCount = 0;

            do
            {
                success = false;
                attemptCount++;

                if (attemptCount > 1)
                    Thread.Sleep(2000);

                try
                {
                    if (!HasLocalService)
                    {
                        success = false;
                        break;
                    }

                    using (ServiceController sc = new ServiceController(FIREBIRD_SERVICE_NAME))
                    {
                        sc.Start();
                        Thread.Sleep(200);
                        success = true;
                        break;
                    }
                }
                catch
                {
                    //Retenta...
                }
            }
            while (attemptCount < 2);

            return success;
		}

        public static bool TryLoadClientLibrary()
        {
            try
            {
                // A nonzero handle means Windows found and loaded the library. It is freed at
                // once, since only its presence is tested.
                IntPtr hModule = LoadLibrary(FB_CLIENT_DLL);
                bool loaded = (hModule != IntPtr.Zero);
                if (loaded)
                    FreeLibrary(hModule);
                return loaded;
            }
            catch
            {
                return false;
            }
        }

        public static string ClientLibraryVersion()
        {
            var location = getFullPathFromEnvironment(FB_CLIENT_DLL);
            // If the name was not resolved to an existing file, GetVersionInfo throws
            // FileNotFoundException. FileVersion can be null when the file has no version
            // resource.
            var versionInfo = FileVersionInfo.GetVersionInfo(location);
            return versionInfo.FileVersion;
        }
	}
}
