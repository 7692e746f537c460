using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Core
{
	public enum LogLevel
	{
		ERROR,
		TRACE
	}

	/// <summary>
	/// Writes to the debug output and to log.txt in the app folder. TRACE lines are written only
	/// in debug mode. Nothing goes to the console, which belongs to the UI here.
	/// </summary>
	public static class Logger
	{
		public const string LogFile = "log.txt";

		private static readonly object _lock = new object();

		public static void Write(LogLevel level, string message)
		{
			if (level == LogLevel.TRACE && !Config.isDebugMode)
			{
				return;
			}
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message;
			Debug.WriteLine(line);
			try
			{
				IPlatformInfo platform = Config.PlatformInfo;
				if (platform != null)
				{
					lock (_lock)
					{
						File.AppendAllText(platform.PathCombine(platform.AppFolder, LogFile), line + Environment.NewLine);
					}
				}
			}
			catch (Exception)
			{
				// A log that cannot be written is not a reason to stop the caller.
			}
		}

		public static void LogException(string source, Exception ex)
		{
			Write(LogLevel.ERROR, source + ": " + ex);
		}
	}
}
