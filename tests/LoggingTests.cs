/*
 * Tests the static Logging hub by registering a named StringWriter, logging, flushing and reading
 * the lines back. All tests share Logging's process-wide writers, Filter and AutoFlush, so each
 * test restores in finally whatever it changes.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Seltalia.Util.LogSystem;
using Xunit;

public class LoggingTests
{
	/// <summary>
	/// Groups 1 to 4 are hour, minute, second and milliseconds, 5 is the optional space-padded
	/// thread number, 6 is the seven-character level tag with its separators and 7 is the message;
	/// indented continuation lines do not match.
	/// </summary>
	private static readonly Regex Line = new Regex(@"^(\d\d):(\d\d):(\d\d)\.(\d\d\d)( +\d+)?(: .{7} > )(.*)$");

	/// <summary>
	/// Runs the logging calls with a writer "test" at the level, flushes, removes the writer and
	/// returns what it received, line by line.
	/// </summary>
	private static string[] Capture(LogLevel level, Action log)
	{
		// Flushing first sends entries left by earlier code to the writers already registered, so
		// they do not leak into this capture.
		Logging.Flush();
		StringWriter writer = new StringWriter();
		Logging.AddOutWriter("test", writer, level);
		try
		{
			log();
			Logging.Flush();
		}
		finally
		{
			Logging.RemoveOutWriter("test");
		}
		// RemoveEmptyEntries drops the empty piece after the final newline, and it would also drop
		// a blank log line.
		return writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
	}

	private static string Text(string line)
	{
		// For a line that does not match, such as a continuation, group 7 is empty.
		return Line.Match(line).Groups[7].Value;
	}

	[Fact]
	public void WritersAreAddedOnceByNameAndRemoved()
	{
		StringWriter second = new StringWriter();
		string[] lines = Capture(LogLevel.Warn, () =>
		{
			// A second writer under a name already taken is not added: it stays empty even at
			// Debug.
			Logging.AddOutWriter("test", second, LogLevel.Debug);
			Logging.Warn("first");
			// Removing an unknown name does not throw; it logs the warning that arrives as the
			// second captured line.
			Logging.RemoveOutWriter("missing");
		});
		Assert.Equal(2, lines.Length);
		Assert.Equal("first", Text(lines[0]));
		Assert.Contains(": WARNING > Could not remove missing", lines[1]);
		Assert.Equal("", second.ToString());

		StringWriter removed = new StringWriter();
		Logging.AddOutWriter("removed", removed, LogLevel.Debug);
		Logging.RemoveOutWriter("removed");
		Logging.Error("after removal");
		Logging.Flush();
		Assert.Equal("", removed.ToString());
	}

	[Fact]
	public void EachWriterTakesTheLevelsUpToItsOwn()
	{
		Action log = () =>
		{
			Logging.Debug("d {0}{1}{2}{3}", 1, 2, 3, 4);
			Logging.Info("i {0}", "x");
			Logging.Warn("w {0}{1}{2}", 1, 2, 3);
			Logging.Error("e {0}", new object[] { "y" });
		};
		Assert.Empty(Capture(LogLevel.None, log));
		Assert.Equal(new[] { "e y" }, Array.ConvertAll(Capture(LogLevel.Error, log), Text));
		Assert.Equal(new[] { "w 123", "e y" }, Array.ConvertAll(Capture(LogLevel.Warn, log), Text));
		Assert.Equal(new[] { "i x", "w 123", "e y" }, Array.ConvertAll(Capture(LogLevel.Info, log), Text));
		string[] lines = Capture(LogLevel.Debug, log);
		Assert.Equal(new[] { "d 1234", "i x", "w 123", "e y" }, Array.ConvertAll(lines, Text));
		// Info entries carry a blank tag; Debug, Warn and Error each have their own.
		Assert.Equal(new[] { ": debug   > ", ":         > ", ": WARNING > ", ": *ERROR* > " },
			Array.ConvertAll(lines, l => Line.Match(l).Groups[6].Value));
	}

	[Fact]
	public void LinesShowTimeThreadAndIndentedContinuations()
	{
		DateTime before = DateTime.UtcNow;
		string[] lines = Capture(LogLevel.Debug, () =>
		{
			Logging.Info("first");
			Thread other = new Thread(() => Logging.Info("second\r\nnext\rlast"));
			other.Start();
			other.Join();
			Logging.Info("third");
		});
		Assert.Equal(5, lines.Length);
		Match first = Line.Match(lines[0]), second = Line.Match(lines[1]), third = Line.Match(lines[4]);
		Assert.Equal(new[] { "first", "second", "third" }, new[] { first.Groups[7].Value, second.Groups[7].Value, third.Groups[7].Value });

		TimeSpan time = new TimeSpan(0, int.Parse(first.Groups[1].Value), int.Parse(first.Groups[2].Value),
			int.Parse(first.Groups[3].Value), int.Parse(first.Groups[4].Value));
		// The time is checked against the UTC time of day, with one second of slack on each side.
		Assert.InRange(time, before.TimeOfDay - TimeSpan.FromSeconds(1), DateTime.UtcNow.TimeOfDay + TimeSpan.FromSeconds(1));

		// Entries from the same thread carry the same number, and the other thread's entries carry
		// a different one.
		Assert.Equal(first.Groups[5].Value, third.Groups[5].Value);
		Assert.NotEqual(first.Groups[5].Value.Trim(), second.Groups[5].Value.Trim());
		// Continuation lines are indented by the width of the header: for the line "second", that
		// is its full length minus the six characters of the text.
		string indent = new string(' ', lines[1].Length - "second".Length);
		Assert.Equal(new[] { indent + "next", indent + "last" }, new[] { lines[2], lines[3] });

		// A thread that starts after another has ended and been flushed takes over its log.
		string[] ended = Capture(LogLevel.Debug, () =>
		{
			for (int i = 0; i < 2; i++)
			{
				Thread next = new Thread(() => Logging.Info("ended"));
				next.Start();
				next.Join();
				Logging.Flush();
			}
		});
		Assert.Equal(Line.Match(ended[0]).Groups[5].Value, Line.Match(ended[1]).Groups[5].Value);
	}

	[Fact]
	public void FullRingBufferKeepsEveryEntryInOrder()
	{
		// One hundred entries more than the ring buffer holds, so the run passes the buffer's end;
		// every entry must still arrive, in order.
		int count = Logging.LOG_THREAD_RINGBUFFER_SIZE + 100;
		string[] lines = Capture(LogLevel.Debug, () =>
		{
			for (int i = 0; i < count; i++)
				Logging.Info("{0}", i);
		});
		Assert.Equal(count, lines.Length);
		for (int i = 0; i < count; i++)
			Assert.Equal(i.ToString(), Text(lines[i]));
	}

	[Fact]
	public void FilterAppliesToConsoleWritersOnly()
	{
		StringWriter console = new StringWriter();
		Logging.AddOutWriter("console", console, LogLevel.Debug);
		Logging.Filter = new Regex("keep");
		try
		{
			string[] lines = Capture(LogLevel.Debug, () =>
			{
				Logging.Info("keep this");
				Logging.Info("drop this");
			});
			// The writer named "test" receives both lines, while the one named "console" gets only
			// those matching the Filter.
			Assert.Equal(new[] { "keep this", "drop this" }, Array.ConvertAll(lines, Text));
			Assert.Contains("keep this", console.ToString());
			Assert.DoesNotContain("drop this", console.ToString());
		}
		finally
		{
			Logging.Filter = null;
			Logging.RemoveOutWriter("console");
		}
	}

	[Fact]
	public void AutoFlushWritesEachEntryAtOnce()
	{
		StringWriter writer = new StringWriter();
		Logging.AddOutWriter("auto", writer, LogLevel.Debug);
		try
		{
			Logging.AutoFlush = true;
			Logging.Info("now");
			Assert.Contains("now", writer.ToString());
			Logging.AutoFlush = false;
			Logging.Info("later");
			// With AutoFlush off, the entry waits in the buffer until the next Flush.
			Assert.DoesNotContain("later", writer.ToString());
		}
		finally
		{
			Logging.AutoFlush = false;
			Logging.RemoveOutWriter("auto");
		}
	}

	[Fact]
	public void CloseFlushesClosesAndDropsTheWriters()
	{
		StringWriter writer = new StringWriter();
		Logging.AddOutWriter("closed", writer, LogLevel.Debug);
		Logging.Info("pending");
		Logging.Close();
		Assert.Contains("pending", writer.ToString());
		Assert.Throws<ObjectDisposedException>(() => writer.Write("x"));

		Logging.Info("after close");
		Logging.Flush();
		// Close disposed the writer and dropped it, so later flushes no longer reach it.
		Assert.DoesNotContain("after close", writer.ToString());
	}

	[Fact]
	public void AssertFailAndLogStackLog()
	{
		string[] lines = Capture(LogLevel.Debug, () =>
		{
			Logging.Assert(true, "not logged");
			Logging.Assert(false, "index {0}", -1);
			Logging.Assert(false);
			Logging.Fail(new InvalidOperationException("broken"));
			Logging.LogStack();
		});
		// IndexOf starting at 9 skips the two colons of "hh:mm:ss" at positions 2 and 5, so the
		// substring starts at the separator before the tag.
		Assert.Equal(": *ERROR* > index -1", lines[0].Substring(lines[0].IndexOf(':', 9)));
		Assert.Contains(": *ERROR* > Assertion failed", lines[1]);
		Assert.Contains(": *ERROR* > System.InvalidOperationException: broken", lines[2]);
		Assert.Contains(": debug   > ", lines[3]);
		// LogStack writes the current call stack, which includes this test method's name.
		Assert.Contains(lines, l => l.Contains(nameof(AssertFailAndLogStackLog)));
		Assert.DoesNotContain(lines, l => l.Contains("not logged"));
	}
}
