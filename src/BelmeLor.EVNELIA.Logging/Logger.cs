/*
 * Wraps NLog two ways. The static Logger sends Info, Warn, Error and Fatal to the logger named by
 * Target, and Debug to a logger named "Debug". Each TaskLogger holds one NLog logger tagged with
 * SubFolder and FileName properties for a single task run. Both put "[UserName] " before every
 * non-Debug message when a user name is set, and Clear prunes old task log files, keeping the
 * newest MaxFiles per folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;
using NLog.Layouts;
using System.Text.RegularExpressions;

namespace BelmeLor.EVNELIA.Logging
{
	public static class Logger
	{
		/// <summary>
		/// Looked up through LogManager.GetLogger on every call, so changing it with Setup
		/// redirects later messages at once.
		/// </summary>
		public static String Target = "EVNELIA";


		/// <summary>
		/// Shared by every caller; null or empty leaves messages unprefixed.
		/// </summary>
		public static string UserName { get; set; } = null;

		#region Debug
		public static void Debug(String message)
		{
			// Debug skips both Target and the UserName prefix, so only rules matching the logger
			// name "Debug" route it.
			LogManager.GetLogger("Debug").Debug(message);
		}


		public static void Debug(string fmt, params object[] args)
		{
			LogManager.GetLogger("Debug").Debug(fmt, args);
		} 
		#endregion
		#region  Info
		public static void Info(string message)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName)) 
				message2 = "[" + UserName + "] " + message;
			Instance().Info(message2);
		}
		#endregion

		#region  Warn
		public static void Warn(string message)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Warn(message2);
		}


		public static void Warn(string message, Exception ex)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Warn(ex, message2);
		}

		#endregion
		#region Error

		public static void Error(string message)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Error(message2);
		}


		public static void Error(string message, Exception ex)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Error(ex, message2);
		}

		#endregion

		#region Fatal

		public static void Fatal(string message)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Fatal(message2);
		}


		public static void Fatal(string message, Exception ex)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Fatal(ex, message2);
		}
		#endregion

		internal static NLog.Logger Instance()
		{
			return LogManager.GetLogger(Target);
		}
		public static NLog.Logger GetInstance(string name)
		{
			return LogManager.GetLogger(name);
		}
		public static void Setup( String target)
		{
			Target = target;
		}



		/// <summary>
		/// Installs the XML configuration globally before switching Target, so rules for the new
		/// name exist when it is first used; only the XmlReader is disposed here, the stream stays
		/// the caller's.
		/// </summary>
		public static void Setup(Stream stream, string target)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			using (var xml = XmlReader.Create(stream))
				LogManager.Configuration = new XmlLoggingConfiguration(xml);

			Target = target;
		}

	}

	public class TaskLogger : IDisposable
	{
		public const string Prefix = "Ralbeto_";

		/// <summary>
		/// How many of the newest task log files Clear keeps in each folder.
		/// </summary>
		public const int MaxFiles = 5;

		public string SubFolder { get; private init; }

		public string UserName { get; set; } = null;

		private readonly NLog.Logger _logger;
		private readonly DateTime _startTime;
		public NLog.Logger Logger => Instance();

		public TaskLogger(string target, string subFolder)
		{
			SubFolder = subFolder;
			_startTime = DateTime.Now;

			// The properties travel with this logger's events, so layouts can read them. FileName
			// is Prefix plus the start time as 8 date digits, "T", 6 time digits, "." and 4
			// fractional digits, which is the shape Clear's regex matches.
			_logger = LogManager.GetLogger(target)
				.WithProperty("SubFolder", SubFolder)
				.WithProperty("FileName", Prefix + _startTime.ToString("yyyyMMddTHHmmss.ffff"));
			// Runs before any object initializer can set UserName, so the start line never carries
			// the user prefix.
			Info("------------------------ Start:[" + SubFolder + "]");
		}
		#region Debug
		public void Debug(String message)
		{
			_logger.Debug(message);
		}


		public void Debug(string fmt, params object[] args)
		{
			_logger.Debug(fmt, args);
		}
		#endregion

		#region  Info
		public void Info(string message)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Info(message2);
		}
		#endregion

		#region  Warn
		public void Warn(string message)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Warn(message2);
		}


		public void Warn(string message, Exception ex)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Warn(ex, message2);
		}

		#endregion
		#region Error

		public void Error(string message)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Error(message2);
		}


		public void Error(string message, Exception ex)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Error(ex, message2);
		}

		#endregion

		#region Fatal

		public void Fatal(string message)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Fatal(message2);
		}


		public void Fatal(string message, Exception ex)
		{
			string message2 = message;
			if (!string.IsNullOrEmpty(UserName))
				message2 = "[" + UserName + "] " + message;
			Instance().Fatal(ex, message2);
		}
		#endregion

		internal NLog.Logger Instance()
		{
			return _logger;
		}

		#region IDisposable support
		private bool disposedValue;

		/// <summary>
		/// disposedValue makes the end marker and flush happen once; LogManager.Flush flushes every
		/// target, not only this task's.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					Info("------------------------TaskLogger End:[" + SubFolder + "]");
					LogManager.Flush();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		/// <summary>
		/// Runs Clear on a thread-pool thread.
		/// </summary>
		public static Task ClearAsync(LoggingConfiguration config)
		{
			return Task.Run(() => Clear(config));
		}

		public static void Clear(LoggingConfiguration config)
		{
			// Each configuration variable whose layout is a SimpleLayout is taken as a folder
			// path; values that are not existing directories are skipped by Clear(string).
			Clear(config.Variables.Values.OfType<SimpleLayout>().Select(lay => lay.FixedText));
		}

		public static void Clear(IEnumerable<string> folders)
		{
			foreach (var folder in folders)
				Clear(folder);
		}

		/// <summary>
		/// Files matching Prefix and the timestamp are sorted, and all but the last MaxFiles are
		/// deleted. The timestamp is fixed-width and year-first, so the sort is chronological: with
		/// 7 files, the 2 oldest go. The same is then done for each subfolder. An exception stops
		/// work in this folder only and is logged, not thrown, so the caller's loop continues.
		/// </summary>
		public static void Clear(string folder)
		{
			try
			{
				if (!Directory.Exists(folder)) return;
				var reTime = new Regex(Regex.Escape(Prefix) + @"(\d{8}T\d{6}\.\d{4})\.log");
				var files = new List<string>();
				foreach (var file in Directory.EnumerateFiles(folder, Prefix + "*.log"))
				{
					var fn = Path.GetFileName(file);
					// Names that fit the wildcard but not the timestamp shape neither count toward
					// the limit nor get deleted.
					if (reTime.Match(fn).Success)
						files.Add(file);
				}
				files.Sort();
				foreach (var file in files.Except(files.TakeLast(MaxFiles)))
					File.Delete(file);
				foreach (var sub in Directory.EnumerateDirectories(folder))
					Clear(sub);
			}
			catch (Exception ex)
			{
				LogManager.GetCurrentClassLogger()?.Error("clear folder error", ex);
			}
		}
	}
}
