/*
 * Tests the logging library in two ways. Some tests load a one-rule NLog Memory configuration and
 * compare the formatted lines. Others load the NLog.config from the output folder and check real
 * files. All tests share static Logger state, so the assembly attribute disables parallel runs.
 * Task-file tests create empty files with sortable names, then check that cleanup deletes all but
 * the newest MaxFiles of them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BelmeLor.EVNELIA.Logging;
using NLog;
using NLog.Targets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelmeLor.EVNELIA.Logging.Tests
{
	public class LoggingTests : IDisposable
	{
		/// <summary>
		/// Each line reads logger|level|message|exception message, so an entry without an exception
		/// ends in a bare pipe.
		/// </summary>
		const string MemoryConfig = "<nlog><targets><target type='Memory' name='m' layout='${logger}|${level}|${message}|${exception:format=message}' /></targets>"
			+ "<rules><logger name='*' minlevel='Debug' writeTo='m' /></rules></nlog>";

		static readonly Exception Boom = new InvalidOperationException("boom");

		/// <summary>
		/// xUnit disposes each test's instance, so resetting here stops one test's user name or
		/// target from leaking into the next.
		/// </summary>
		public void Dispose()
		{
			Logger.UserName = null;
			Logger.Target = "EVNELIA";
		}

		/// <summary>
		/// Reconfigures logging from the in-memory XML for the given target and returns target m's
		/// live Logs list, which fills as the test logs.
		/// </summary>
		static System.Collections.Generic.IList<string> Memory(string target)
		{
			Logger.Setup(new MemoryStream(Encoding.UTF8.GetBytes(MemoryConfig)), target);
			return LogManager.Configuration.FindTargetByName<MemoryTarget>("m").Logs;
		}

		static void Shipped()
		{
			using (var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "NLog.config")))
				Logger.Setup(stream, "EVNELIA");
		}

		static string[] TaskFiles(string folder, int count)
		{
			Directory.CreateDirectory(folder);
			// Names differ only in a two-digit index (00, 01, …), so later entries sort last and
			// are the ones expected to survive.
			var files = Enumerable.Range(0, count).Select(i => Path.Combine(folder, TaskLogger.Prefix + "20260101T0000" + i.ToString("00") + ".0000.log")).ToArray();
			foreach (var file in files)
				File.WriteAllText(file, "");
			return files;
		}

		static void AssertKeptNewest(string[] files)
		{
			// Everything before the last MaxFiles entries must be gone and the last MaxFiles must
			// remain; if count is not above MaxFiles, Take gets zero or a negative count and
			// checks nothing.
			Assert.All(files.Take(files.Length - TaskLogger.MaxFiles), f => Assert.False(File.Exists(f)));
			Assert.All(files.TakeLast(TaskLogger.MaxFiles), f => Assert.True(File.Exists(f)));
		}

		[Fact]
		public void ApplicationLog_PrefixesUserNameOnlyWhenSet_AndCarriesException()
		{
			var logs = Memory("App");
			Logger.UserName = "bob";
			Logger.Info("i");
			Logger.Warn("w", Boom);
			Logger.Error("e", Boom);
			Logger.Fatal("f", Boom);
			// Both an empty and a null user name drop the [name] prefix, as the expected lines
			// show.
			Logger.UserName = "";
			Logger.Warn("empty");
			Logger.UserName = null;
			Logger.Error("none");
			Logger.Fatal("plain");
			Assert.Equal(new[] {
				"App|Info|[bob] i|", "App|Warn|[bob] w|boom", "App|Error|[bob] e|boom", "App|Fatal|[bob] f|boom",
				"App|Warn|empty|", "App|Error|none|", "App|Fatal|plain|" }, logs);
		}

		[Fact]
		public void Debug_WritesToDebugLogger_AndFormatsArguments()
		{
			var logs = Memory("App");
			Logger.UserName = "bob";
			Logger.Debug("plain");
			Logger.Debug("{0}-{1}", 1, "two");
			// Debug lands on the logger named Debug, not the App target, and carries no user
			// prefix although one is set.
			Assert.Equal(new[] { "Debug|Debug|plain|", "Debug|Debug|1-two|" }, logs);
		}

		[Fact]
		public void Setup_PointsAtTarget_GetInstanceNamesLogger_NullStreamThrows()
		{
			var logs = Memory("First");
			Logger.Info("a");
			// The target-only overload keeps the loaded configuration, so "b" still reaches the
			// same memory list under the new name.
			Logger.Setup("Second");
			Logger.Info("b");
			Logger.GetInstance("Named").Info("c");
			Assert.Equal(new[] { "First|Info|a|", "Second|Info|b|", "Named|Info|c|" }, logs);
			Assert.Throws<ArgumentNullException>(() => Logger.Setup(null, "x"));
		}

		[Fact]
		public void ProcedureLogger_WritesStartErrorsAndEnd_OnGivenLogger()
		{
			var logs = Memory("App");
			using (var p = new ProcedureLogger("Job", Logger.GetInstance("Proc")))
			{
				p.OnException(Boom);
				p.OnException("msg", Boom);
			}
			// Start and End frame the block at Info; a message-carrying exception appends two
			// spaces and the text after the bracketed name.
			Assert.Equal(new[] { "Proc|Info|---- Start:[Job]|", "Proc|Error|====== Exception in:[Job]|boom",
				"Proc|Error|====== Exception in:[Job]  msg|boom", "Proc|Info|++++ End:[Job]|" }, logs);
		}

		[Fact]
		public void EventLogger_WritesThroughStaticLogger_WithTargetAndPrefix()
		{
			var logs = Memory("App");
			Logger.UserName = "bob";
			// EventLogger goes through the static Logger, so it takes the current target App and
			// the [bob] prefix.
			using (var e = new EventLogger("Evt"))
				e.OnException("msg", Boom);
			Assert.Equal(new[] { "App|Info|[bob] ---- Start:[Evt]|", "App|Error|[bob] ====== Exception in:[Evt]  msg|boom",
				"App|Info|[bob] ++++ End:[Evt]|" }, logs);
		}

		[Fact]
		public void TaskLogger_WritesItsOwnFileInSubFolder_NotTheMainFile()
		{
			Shipped();
			// A unique subfolder keeps this run's file apart from earlier runs, so Assert.Single
			// sees only it.
			var sub = "Task" + Guid.NewGuid().ToString("N");
			using (var task = new TaskLogger("Task", sub))
			{
				task.UserName = "bob";
				task.Warn("work", Boom);
			}
			var file = Assert.Single(Directory.GetFiles(Path.Combine("logs", sub)));
			Assert.Matches(@"^Ralbeto_\d{8}T\d{6}\.\d{4}\.log$", Path.GetFileName(file));
			var lines = File.ReadAllLines(file);
			Assert.Contains("Start:[" + sub + "]", lines[0]);
			Assert.Contains("[bob] work System.InvalidOperationException: boom", lines[1]);
			Assert.Contains("[bob] ------------------------TaskLogger End:[" + sub + "]", lines.Last());
			var main = Path.Combine("logs", "EVNELIA.log");
			// Task lines must not reach the main log, which may not exist at all.
			Assert.False(File.Exists(main) && File.ReadAllText(main).Contains(sub));
		}

		[Fact]
		public void Clear_KeepsNewestTaskFilesInEveryFolder_LeavesOtherFiles_SkipsMissing()
		{
			var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			var top = TaskFiles(root, 7);
			var nested = TaskFiles(Path.Combine(root, "a", "b"), 6);
			// Shares the prefix but not the timestamp shape, and must survive cleanup.
			var other = Path.Combine(root, TaskLogger.Prefix + "other.log");
			File.WriteAllText(other, "");
			// The missing folder comes first, so a nonexistent path must be skipped without
			// stopping cleanup of root and its nested a/b folder.
			TaskLogger.Clear(new[] { Path.Combine(root, "missing"), root });
			AssertKeptNewest(top);
			AssertKeptNewest(nested);
			Assert.True(File.Exists(other));
			Directory.Delete(root, true);
		}

		[Fact]
		public async System.Threading.Tasks.Task ClearAsync_CleansFolderNamedInConfiguration()
		{
			Shipped();
			// Places eight files under logs, the folder the shipped configuration is expected to
			// name.
			var files = TaskFiles(Path.Combine("logs", "Clear" + Guid.NewGuid().ToString("N")), 8);
			await TaskLogger.ClearAsync(LogManager.Configuration);
			AssertKeptNewest(files);
		}
	}
}
