// Stand-in for the launcher DLL (QuatetroLauncher.dll): its window, sign-in, shop and update check
// are not rebuilt. It answers through the data slots of the domain that Styx creates for it.
using System;

namespace QuatetroLauncher
{
	public static class Launcher
	{
		private static string issuedSecret;

		/// <summary>
		/// Asks for an update on a first showing when STYX_UPDATER is set; otherwise signs in the
		/// machine's user, who owns no DLC, and returns the updater's code (0 on a plain launch).
		/// </summary>
		public static void LoadStyx()
		{
			AppDomain domain = AppDomain.CurrentDomain;
			string updater = Environment.GetEnvironmentVariable("STYX_UPDATER");
			bool update = domain.GetData("updateExecutable") == null && !string.IsNullOrEmpty(updater);

			issuedSecret = !update && domain.GetData("sessionsecret") != null ? Guid.NewGuid().ToString("N") : null;
			domain.SetData("retVal", update ? 96 : (int)domain.GetData("updateReturnCode"));
			domain.SetData("updateExecutable", update ? updater : null);
			domain.SetData("sessionsecret", issuedSecret);
			domain.SetData("useremail", update ? null : Environment.UserName + "@localhost");
			domain.SetData("dlc", update ? null : "");
			domain.SetData("userId", update ? 0 : 1);
		}

		/// <summary>
		/// Returns 0 when the secret in the slot is the one issued, else 1.
		/// </summary>
		public static void SessionPingPong()
		{
			AppDomain domain = AppDomain.CurrentDomain;
			domain.SetData("retVal", issuedSecret != null && issuedSecret == (string)domain.GetData("sessionsecret") ? 0 : 1);
		}
	}
}
