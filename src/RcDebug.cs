/*
 * Passes log text to subscribers of one static event. All variants, including the warning and
 * error ones, format the text the same way and reach that event. Text logged with no subscriber is
 * dropped.
 */
using System;

namespace AlvoLor.Shared.RemoteConsole
{
	public static class RcDebug
	{
		public static event Action<string> OnLogMessageReceived;
		
		public static void Log(string message)
		{
			OnLogMessageReceived?.Invoke(message);
		}
		
		public static void LogFormat(string format, params object[] args)
		{
			Log(string.Format(format, args));
		}
		
		public static void LogWarningFormat(string format, params object[] args)
		{
			LogFormat(format, args);
		}
		
		public static void LogErrorFormat(string format, params object[] args)
		{
			LogFormat(format, args);
		}
	}
}
