using System;

namespace Core.Events
{
	/// <summary>A callback with no arguments.</summary>
	public delegate void EmptyDelegate();

	/// <summary>A callback telling that a change is done, with its flag.</summary>
	public delegate void ModifyDelegate(bool result);

	/// <summary>A callback telling that a change is done, with the flag and an object.</summary>
	public delegate void ModifyObjDelegate(bool error, object obj);

	/// <summary>The answer of a dialog and the value it was shown for.</summary>
	public delegate void DialogResultDelegate(DialogResultType result, object value);

	public class ErrorEventArgs : EventArgs
	{
	}

	public static class Events
	{
		/// <summary>
		/// Reports a message meant for a dialog. No dialog is shown from the Core library, so the
		/// message goes to the log.
		/// </summary>
		public static void RaisOnDialog(string message, DialogType type)
		{
			Logger.Write(type == DialogType.Exception ? LogLevel.ERROR : LogLevel.TRACE, message);
		}
	}
}
