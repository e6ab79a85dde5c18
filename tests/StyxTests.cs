/*
 * Runs Styx.Styx.LaunchSimple and SessionPingPong against the launcher DLL at
 * QuatetroLauncherDllPath, steering it with the STYX_UPDATER and STYX_API_URL environment
 * variables. The tests check return codes, the one-element out arrays and the log file.
 * Environment variables and the DLL file are process-wide, so each test that changes them puts
 * them back in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

public class StyxTests
{
	/// <summary>
	/// LaunchSimple appends its "started, params" lines to this file.
	/// </summary>
	private static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quatetro Media", "Launcher", "log_appdata.txt");

	[Fact]
	public void LaunchFillsTheWrappersAndLogs()
	{
		string earlier = Guid.NewGuid().ToString(), code = Guid.NewGuid().ToString();
		Assert.Equal(0, Styx.Styx.LaunchSimple(earlier));
		string[] secret = new string[1], email = new string[1], dlc = new string[1];
		int[] userId = new int[1];

		Assert.Equal(0, Styx.Styx.LaunchSimple(code, secret, email, dlc, userId));
		// 32 is the length of a GUID written as hex digits without dashes.
		Assert.Equal(32, secret[0].Length);
		Assert.Equal(Environment.UserName + "@localhost", email[0]);
		Assert.Equal("", dlc[0]);
		Assert.Equal(1, userId[0]);
		string log = File.ReadAllText(LogFile);
		Assert.Contains("LaunchSimple: started, params '" + earlier + "'", log);
		Assert.Contains("LaunchSimple: started, params '" + code + "'", log);

		Assert.Equal(0, Styx.Styx.SessionPingPong(secret[0]));
		// The issued secret answers 0; another string gives 1.
		Assert.Equal(1, Styx.Styx.SessionPingPong("another"));
	}

	[Fact]
	public void UpdateRunsTheUpdaterWithTheDllPathAndRelaunches()
	{
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(dir);
		string updater = Path.Combine(dir, "updater");
		// The script writes its first argument to "<script>.arg" and exits 7, so the checks below
		// can see that the exit code becomes LaunchSimple's result and that the DLL path was the
		// argument.
		File.WriteAllText(updater, "#!/bin/sh\necho \"$1\" > \"$0.arg\"\nexit 7\n");
		Process.Start("chmod", "+x " + updater).WaitForExit();
		Environment.SetEnvironmentVariable("STYX_UPDATER", updater);
		try
		{
			Assert.Equal(7, Styx.Styx.LaunchSimple("update"));
			Assert.Equal(Styx.Styx.QuatetroLauncherDllPath, File.ReadAllText(updater + ".arg").Trim());
		}
		finally
		{
			Environment.SetEnvironmentVariable("STYX_UPDATER", null);
			Directory.Delete(dir, true);
		}
	}

	[Fact]
	public async Task AnUpdaterThatCannotStartReturnsMinus16AndIsReported()
	{
		// Binding port 0 and then stopping yields a port that was free, which the HttpListener
		// then takes.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
		free.Stop();
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(url);
		listener.Start();
		Task<string> report = Task.Run(() =>
		{
			HttpListenerContext context = listener.GetContext();
			string form = new StreamReader(context.Request.InputStream).ReadToEnd();
			context.Response.Close();
			return form;
		});
		Environment.SetEnvironmentVariable("STYX_UPDATER", "/no/such/updater");
		Environment.SetEnvironmentVariable("STYX_API_URL", url);
		try
		{
			Assert.Equal(-16, Styx.Styx.LaunchSimple("noupdater"));
		}
		finally
		{
			Environment.SetEnvironmentVariable("STYX_UPDATER", null);
			Environment.SetEnvironmentVariable("STYX_API_URL", null);
			listener.Close();
		}
		// The post is made before LaunchSimple returns; without it, closing the listener fails
		// the report.
		string body = await report;
		Assert.StartsWith("code=APPDATA_UPDATER_LOAD_FAILED&value=", body);
		// Each of these values is followed by '&', so it sits between other fields of the form
		// rather than at its end.
		Assert.Contains("&value=noupdater&", body);
		Assert.Contains("&value=" + WebUtility.UrlEncode("/no/such/updater") + "&", body);
	}

	[Fact]
	public void AMissingOrUnsignedLauncherIsRefused()
	{
		string dll = Styx.Styx.QuatetroLauncherDllPath;
		string saved = dll + ".saved";
		File.Move(dll, saved);
		try
		{
			string[] secret = { "earlier" };
			Assert.Equal(-4, Styx.Styx.LaunchSimple("missing", secret, null));
			// A refused launch clears a slot that held an earlier value.
			Assert.Null(secret[0]);

			File.Copy(typeof(Styx.Styx).Assembly.Location, dll);
			Assert.False(Styx.StyxLoaderSimple.IsSignedAssembly(dll));
			// An assembly without a strong-name key, or a file that is not an assembly at all, is
			// refused with -5.
			Assert.Equal(-5, Styx.Styx.LaunchSimple("unsigned"));

			File.WriteAllText(dll, "no assembly");
			Assert.Equal(-5, Styx.Styx.LaunchSimple("no assembly"));
		}
		finally
		{
			File.Delete(dll);
			File.Move(saved, dll);
		}
		// The restored DLL is signed again.
		Assert.True(Styx.StyxLoaderSimple.IsSignedAssembly(dll));
	}
}
