using System;

namespace Core.DataIO
{
	public enum AuthType
	{
		Key,
		Demo
	}

	/// <summary>The user whose records the local store reads and writes.</summary>
	public static class CurentUser
	{
		public static string userid = string.Empty;
		public static string pwd = string.Empty;
		public static string DbKey = string.Empty;
		public static AuthType authType = AuthType.Key;
	}

	/// <summary>The clock the store dates its records by.</summary>
	public static class SyncDate
	{
		public static DateTime SyncNow()
		{
			return DateTime.Now;
		}
	}
}
