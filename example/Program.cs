/*
 * Demonstrates the logging API. It logs through the static Logger at every level under a user
 * name, and reports caught exceptions inside scoped EventLogger and ProcedureLogger blocks. It
 * then writes seven TaskLogger files and cleans up task files from the folders the NLog
 * configuration names.
 */
using System;
using System.IO;
using System.Threading;
using BelmeLor.EVNELIA.Logging;

Logger.UserName = "alice";
Logger.Info("info");
Logger.Warn("warn");
Logger.Error("error", new InvalidOperationException("boom"));
Logger.Fatal("fatal");
Logger.Debug("{0} + {1} = {2}", 1, 2, 3);

using (var e = new EventLogger("Event"))
{
	try { throw new ArgumentException("bad argument"); }
	catch (Exception ex) { e.OnException("while handling", ex); }
}

using (var p = new ProcedureLogger("Procedure", Logger.GetInstance("Procedure")))
{
	try { throw new IOException("disk"); }
	catch (Exception ex) { p.OnException(ex); }
}

for (int i = 0; i < 7; i++)
{
	using (var task = new TaskLogger("Task", "Import") { UserName = "alice" })
		task.Info("task " + i);
	Thread.Sleep(1);
}

// Wait blocks until cleanup finishes before the folder path is printed.
TaskLogger.ClearAsync(NLog.LogManager.Configuration).Wait();
Console.WriteLine("Logs in " + Path.GetFullPath("logs"));
