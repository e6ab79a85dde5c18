/*
 * Runs an application launcher inside a separate AppDomain and passes inputs and results through
 * the domain's named data slots. LaunchSimple sets up the log, runs Work, turns any exception into
 * 192 and always closes the log. Work calls LoadShowLauncher, and when that returns 96 with an
 * update executable, it runs the executable, waits for it, and calls LoadShowLauncher again with
 * the update's exit code. Each LoadShowLauncher call replaces the static domain and loader.
 * SessionPingPong reuses them, so it needs an earlier LoadShowLauncher that got as far as creating
 * the loader.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using Seltalia.Util;
using Seltalia.Util.IO;
using Seltalia.Util.LogSystem;

namespace Styx
{
	public class Styx
	{
		/// <summary>
		/// LAUNCHER_DLL_NAME is a const, so it is already available here even though it is declared
		/// below this static initializer.
		/// </summary>
		public static readonly string QuatetroLauncherDllPath = Path.Combine(Path.GetDirectoryName(typeof(Styx).Assembly.Location), LAUNCHER_DLL_NAME);
		private const String LAUNCHER_DLL_NAME = "QuatetroLauncher.dll";

		/// <summary>
		/// Shared by LoadShowLauncher, which replaces both, and SessionPingPong, which only reads
		/// them.
		/// </summary>
		private static AppDomain domain;
		private static StyxLoaderSimple loader;
		

		public static int LaunchSimple(string applicationCode)
		{
			return LaunchSimple(applicationCode, null, null, null);
		}


		public static int LaunchSimple(string applicationCode, string[] sessionsecretWrapper, string[] useremailWrapper)
		{
			return LaunchSimple(applicationCode, sessionsecretWrapper, useremailWrapper, null);
		}

		public static int LaunchSimple(string applicationCode, string[] sessionsecretWrapper, string[] useremailWrapper, string[] dlcWrapper)
		{
			return LaunchSimple(applicationCode, sessionsecretWrapper, useremailWrapper, dlcWrapper, null);
		}

		/// <summary>
		/// Each wrapper is a caller-owned array whose element 0 receives a value from the domain,
		/// and null means the caller does not want that value. An empty array makes that write
		/// throw, which LaunchSimple turns into 192.
		/// </summary>
		public static int LaunchSimple(string applicationCode, string[] sessionsecretWrapper, string[] useremailWrapper, string[] dlcWrapper, int[] userIdWrapper)
		{

			// CreateLog swallows all of its own exceptions, so a logging setup failure never stops
			// the launch.
			Styx.CreateLog();

			try
			{
				Logging.Info("LaunchSimple: started, params '{0}'", applicationCode);

				try
				{

					var result = Styx.Work(applicationCode, sessionsecretWrapper, useremailWrapper, dlcWrapper, userIdWrapper);

					Logging.Info("LaunchSimple: Work done, return code '{0}'", result);

					return result;
				}
				catch (Exception E)
				{
					// Every exception from Work ends here: it is logged, reported through
					// Api.ApiLog, and mapped to return code 192.
					Logging.Error(E);
					Api.ApiLog("APPDATA_FAILED", new String[] { E.ToString(), applicationCode });
					Logging.Info("LaunchSimple: returning 192");
					return 192;
				}

		}
			finally
			{
				try
				{
					// Close flushes, closes and removes every writer. A later CreateLog can
					// therefore add "logfile" again, because AddOutWriter ignores only names that
					// are still registered.
					Logging.Close();
				}
				catch
				{
				}
			}
		}

		internal static void CreateLog()
		{
			try
			{
				LogLevel _logLevel = LogLevel.Debug;
				String logDir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quatetro Media"), "Launcher");
				String fullDir = Path.GetFullPath(logDir);

				if (_logLevel != LogLevel.None)
				{

					Directory.CreateDirectory(fullDir);

					// Tries up to ten names: i = 0 gives log_appdata.txt, i = 3 gives
					// log_appdata3.txt, and the last is log_appdata9.txt. An IOException moves on
					// to the next name. If all ten fail, no file writer exists.
					for (int i = 0; i < 10; i++)
					{
						var file = "log_appdata" + (i > 0 ? i.ToString() : "") + ".txt";
						var xfile = Path.Combine(fullDir, file);
						try
						{
							Logging.AddOutWriter("logfile", new LazyStreamWriter(xfile), _logLevel);

							// A positive largest window width is taken as the sign of a console.
							// AddConsoleOutWriter logs at Debug level and also turns on AutoFlush.
							if (Console.LargestWindowWidth > 0)
							{
								Logging.AddConsoleOutWriter();
							}
							if (Debugger.IsAttached)
							{
								Logging.AutoFlush = true;
							}

							// Reaching this line means the attempt succeeded, so the loop stops at
							// the first usable file.
							Logging.Info("Hello");
							break;
						}
						catch (IOException)
						{
							// In case another process is using the log file
						}
					}
				}
			}
			catch
			{
			}
		}

		public static int SessionPingPong(String sessionsecret)
		{

			Logging.Info("\r\n== Start session ==");
			Logging.Info("{0}", DateTime.Now);
			// The log records only whether a secret is present, never its value.
			Logging.Info("SessionPingPong: started, secret '{0}'", sessionsecret == null ? "null" : "***");
			
			try
			{
				// If no earlier LoadShowLauncher set up domain and loader, the null access throws
				// here and the call returns -128.
				domain.SetData("sessionsecret", sessionsecret);
				loader.SessionPingPong();
				Logging.Info("SessionPingPong: Work done, return code '{0}'", domain.GetData("retVal"));
				// The unboxing cast throws if the loader left no int in "retVal", and that case
				// also returns -128.
				return (int)domain.GetData("retVal");
			
			}
			catch (Exception E)
			{
				Logging.Error(E);
				Api.ApiLog("APPDATA_PING_FAILED", new String[] { E.ToString(), sessionsecret });
				return -128;
			}
		}

		private static int Work(string applicationCode, string[] sessionsecretWrapper, string[] userEmailWrapper, string[] dlcWrapper, int[] userIdWrapper)
		{
			Logging.Info("Work: started");

			// Stops the Expect: 100-continue header on web requests that use the
			// ServicePointManager defaults of this AppDomain.
			System.Net.ServicePointManager.Expect100Continue = false;


			string updateExecutable = null;

			var result = Styx.LoadShowLauncher(applicationCode, ref updateExecutable, 0, sessionsecretWrapper, userEmailWrapper, dlcWrapper, userIdWrapper);
			
			Logging.Info("LoadShowLauncher: returned, return code '{0}'", result);
			
			// There is only one update round. The result of the second LoadShowLauncher is
			// returned as it is, even if it is 96 again.
			if (result == 96 && !string.IsNullOrEmpty(updateExecutable))
			{
				Logging.Info("LoadShowLauncher: updating");

				int updateReturnCode;
				// start the update process
				try
				{
					Logging.Info("LoadShowLauncher: launching update process '{0}'", updateExecutable);

					using (Process proc = new Process())
					{
						proc.StartInfo.UseShellExecute = true;
						proc.StartInfo.FileName = updateExecutable;
						// The DLL path is wrapped in quotes so that a path containing spaces
						// reaches the update process as one argument.
						proc.StartInfo.Arguments = "\"" + QuatetroLauncherDllPath + "\"";
						proc.Start();
						proc.WaitForExit();
						updateReturnCode = proc.ExitCode;
					}

					Logging.Info("LoadShowLauncher: update process returned with '{0}'", updateReturnCode);
				}
				catch (System.ComponentModel.Win32Exception E)
				{
					Logging.Error("LoadShowLauncher: update process launch exception:\r\n" + E.ToString());
					Api.ApiLog("APPDATA_UPDATER_LOAD_FAILED", new String[] { E.ToString(), applicationCode, E.ErrorCode.ToString(), updateExecutable, QuatetroLauncherDllPath });
					// Both failure paths pass -16 on, and the launcher is still shown again with
					// that code.
					updateReturnCode = -16;
				}
				catch (Exception E)
				{
					Logging.Error(E);
					Api.ApiLog("APPDATA_UPDATER_LOAD_FAILED", new String[] { E.ToString(), applicationCode, updateExecutable, QuatetroLauncherDllPath });
					updateReturnCode = -16;
				}

				Logging.Info("LoadShowLauncher: showing launcher again, updateReturnCode '{0}'", updateReturnCode);

				// Show the launcher again
				result = Styx.LoadShowLauncher(applicationCode, ref updateExecutable, updateReturnCode, sessionsecretWrapper, userEmailWrapper, dlcWrapper, userIdWrapper);

				Logging.Info("LoadShowLauncher: returned, return code '{0}'", result);
			}

			return result;
		}

	  
	    private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Logging.Info("AssemblyResolve: resolving '{0}', sender {1}", args.Name, sender);

            // Only names starting with "AppData," or "AppDataAddon," are handled. Returning null
            // for any other name leaves the runtime's normal failure in place.
            if (args.Name == null || (!args.Name.StartsWith("AppData,") && !args.Name.StartsWith("AppDataAddon,")))
                return null;

			try
			{
				// The name is looked up among the assemblies already loaded, as loading it by name
				// here would raise this event again.
				var assm = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.FullName == args.Name);
				Logging.Info("AssemblyResolve: resolved to '{0}'", assm);
				if (assm != null)
					return assm;
			}
			catch (Exception E)
			{
				Logging.Error(E);
			}


            // f[0] is the simple name before the first comma. For example, "AppDataAddon,
            // Version=…" becomes AppDataAddon.dll in this assembly's directory.
            var f = args.Name.Split(',');
			var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), f[0].Trim() + ".dll");
			Logging.Info("AssemblyResolve: trying to load '{0}'", path);
			return Assembly.LoadFrom(path);

        }


        private static int LoadShowLauncher(string applicationCode, ref String updateExecutable, int updateReturnCode, String[] sessionsecretWrapper, String[] useremailWrapper, String[] dlcWrapper, int[] userIdWrapper)
		{
			Logging.Info("LoadShowLauncher: started");

			var setup = new AppDomainSetup();
			setup.ApplicationName = "styxDomain";
			// ApplicationBase and PrivateBinPath both point at the directory of the assembly that
			// holds StyxLoaderSimple, so the new domain probes there.
			setup.ApplicationBase = Path.GetDirectoryName(typeof(StyxLoaderSimple).Assembly.Location);
			setup.PrivateBinPath = Path.GetDirectoryName(typeof(StyxLoaderSimple).Assembly.Location);

			Logging.Info("LoadShowLauncher: Creating domain with application base '{0}'", setup.ApplicationBase);

			// Each call unloads the previous domain, creates a new one and replaces the static
			// domain and loader. Data between the domains passes only through SetData and GetData.
			if (domain != null)
				AppDomain.Unload(domain);
			domain = AppDomain.CreateDomain("styxDomain", null, setup);

			Logging.Info("LoadShowLauncher: Created domain '{0}'", domain == null ? "null" : domain.FriendlyName);

			domain.SetData("applicationCode", applicationCode);
			domain.SetData("updateExecutable", updateExecutable);
			domain.SetData("updateReturnCode", updateReturnCode);
			// The domain gets only "session" or null, to signal whether the caller wants a session
			// value. The actual value is read back from the same slot at the end.
			domain.SetData("sessionsecret", (sessionsecretWrapper != null) ? "session" : null);

			// The -4 and -5 exits come after the new domain is created, so the static domain stays
			// replaced. They clear updateExecutable, so Work will not start an update.
			if (!File.Exists(QuatetroLauncherDllPath))
			{
				updateExecutable = null;
				if (sessionsecretWrapper != null)
					sessionsecretWrapper[0] = null;
				Logging.Error("LoadShowLauncher: QuatetroLauncher DLL not found at '{0}', return -4", QuatetroLauncherDllPath);
				return -4;
			}

			if (!StyxLoaderSimple.IsSignedAssembly(QuatetroLauncherDllPath))
			{
				updateExecutable = null;
				if (sessionsecretWrapper != null)
					sessionsecretWrapper[0] = null;
				Logging.Error("LoadShowLauncher: QuatetroLauncher DLL not signed at '{0}', return -5", QuatetroLauncherDllPath);
				return -5;
			}

			Logging.Info("LoadShowLauncher: Reading QuatetroLauncher assembly from '{0}'", QuatetroLauncherDllPath);

			byte[] bdll;
			using (FileStream fs = new FileStream(QuatetroLauncherDllPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (BinaryReader r = new BinaryReader(fs))
				{
					bdll = r.ReadBytes((int)fs.Length);
				}
			}

			// The launcher is handed to the domain as raw bytes that were read after the signature
			// check, not as a file path.
			domain.SetData("QuatetroLauncherDll", bdll);

			Logging.Info("LoadShowLauncher: Creating Loader in new app domain");

            // The handler is attached only while the loader is created, and the finally block
            // removes it even if creation throws.
            System.AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

			try
			{
				loader = (StyxLoaderSimple)domain.CreateInstanceFrom(Assembly.GetExecutingAssembly().Location, typeof(StyxLoaderSimple).FullName).Unwrap();
			}
			finally
			{
				AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
			}

			Logging.Info("LoadShowLauncher: Invoking Loader in new app domain");

			Logging.Info("{0}", DateTime.Now);

			loader.LoadStyx();

			Logging.Info("LoadShowLauncher: Done Invoking Loader in new app domain");

			// LoadStyx must leave an int in "retVal". If it does not, the cast throws and
			// LaunchSimple returns 192.
			var retVal = (int)domain.GetData("retVal");

			Logging.Info("LoadShowLauncher: return code '{0}'", retVal);

			// Read back so that Work can decide whether an update should run. A missing value
			// gives null, which skips the update.
			updateExecutable = (string)domain.GetData("updateExecutable");
			if (sessionsecretWrapper != null)
				sessionsecretWrapper[0] = (string)domain.GetData("sessionsecret");
			if (useremailWrapper != null)
				useremailWrapper[0] = (string)domain.GetData("useremail");
			if (dlcWrapper != null)
				dlcWrapper[0] = (string)domain.GetData("dlc");
			if (userIdWrapper != null)
				userIdWrapper[0] = (int)domain.GetData("userId");

			Logging.Info("LoadShowLauncher: updateExecutable '{0}'", updateExecutable);

			return retVal;
		}
	}
}
