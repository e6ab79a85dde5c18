using System;

/// <summary>
/// A game's start: shows the launcher for the application code in its argument, prints the
/// launcher's answers, then checks the session secret.
/// </summary>
public static class Program
{
	public static void Main(string[] args)
	{
		string[] sessionsecret = new string[1];
		string[] useremail = new string[1];
		string[] dlc = new string[1];
		int[] userId = new int[1];

		int result = Styx.Styx.LaunchSimple(args[0], sessionsecret, useremail, dlc, userId);
		Console.WriteLine("LaunchSimple: return code {0}", result);
		Console.WriteLine("sessionsecret: {0}", sessionsecret[0]);
		Console.WriteLine("useremail: {0}", useremail[0]);
		Console.WriteLine("dlc: '{0}'", dlc[0]);
		Console.WriteLine("userId: {0}", userId[0]);
		Console.WriteLine("SessionPingPong: return code {0}", Styx.Styx.SessionPingPong(sessionsecret[0]));
	}
}
