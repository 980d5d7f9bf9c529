/*
 * Brackets a named operation in the log: construction writes a Start line, Dispose an End line,
 * and OnException records the error with the name, so wrapping the operation in a using block
 * marks its span.
 */
using System;
using NLog;

namespace BelmeLor.EVNELIA.Logging
{
	/// <summary>
	/// Writes straight to the given NLog logger with no UserName prefix; Dispose has no guard, so
	/// each call adds another End line.
	/// </summary>
	public class ProcedureLogger : IDisposable
	{
		private readonly string _EventName;
		private readonly NLog.Logger _Logger;

		public ProcedureLogger(string cmdName, NLog.Logger logger)
		{
			_EventName = cmdName;
			_Logger = logger;
			_Logger.Info("---- Start:[" + _EventName + "]");
		}

		public void OnException(Exception ex)
		{
			_Logger.Error(ex, "====== Exception in:[" + _EventName + "]");
		}

		public void OnException(string message, Exception ex)
		{
			_Logger.Error(ex, "====== Exception in:[" + _EventName + "]  " + message);
		}

		public void Dispose()
		{
			_Logger.Info("++++ End:[" + _EventName + "]");
		}
	}

	/// <summary>
	/// Logs through the static Logger, so lines follow Logger.Target and get its UserName prefix.
	/// </summary>
	public class EventLogger : IDisposable
	{
		private readonly string _EventName;

		public EventLogger(string cmdName)
		{
			_EventName = cmdName;
			Logger.Info("---- Start:[" + _EventName + "]");
		}

		public void OnException(Exception ex)
		{
			Logger.Error("====== Exception in:[" + _EventName + "]", ex);
		}

		public void OnException(string message, Exception ex)
		{
			Logger.Error("====== Exception in:[" + _EventName + "]  " + message, ex);
		}

		public void Dispose()
		{
			Logger.Info("++++ End:[" + _EventName + "]");
		}
	}
}
