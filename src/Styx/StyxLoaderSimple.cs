using System;
using System.Reflection;

namespace Styx
{
	/// <summary>
	/// Created by LoadShowLauncher inside "styxDomain": loads the launcher from the bytes in the
	/// domain's "QuatetroLauncherDll" slot and runs its entries there.
	/// </summary>
	public class StyxLoaderSimple : MarshalByRefObject
	{
		private Type launcher;

		/// <summary>
		/// True when the file is an assembly that carries a strong-name public key.
		/// </summary>
		public static bool IsSignedAssembly(string path)
		{
			try
			{
				byte[] publicKey = AssemblyName.GetAssemblyName(path).GetPublicKey();
				return publicKey != null && publicKey.Length > 0;
			}
			catch (BadImageFormatException)
			{
				return false;
			}
		}

		public void LoadStyx()
		{
			launcher = Assembly.Load((byte[])AppDomain.CurrentDomain.GetData("QuatetroLauncherDll")).GetType("QuatetroLauncher.Launcher", true);
			launcher.GetMethod("LoadStyx").Invoke(null, null);
		}

		public void SessionPingPong()
		{
			launcher.GetMethod("SessionPingPong").Invoke(null, null);
		}
	}
}
