using System;

namespace Core.ServerIO
{
	public enum ServerCmd
	{
		getinfoitemen,
		getinfoitemru,
		getinfoitemua
	}

	public enum EncryptRequestType
	{
		notcrypt
	}

	/// <summary>A server's answer: an error flag and the data, read as a type through the indexer.</summary>
	public class ServerResponce
	{
		public bool isError { get; set; }

		public object data { get; set; }

		public object this[Type type]
		{
			get { return type.IsInstanceOfType(data) ? data : null; }
		}
	}

	public delegate void ServerResponceDelegate(ServerResponce responce);

	/// <summary>
	/// The exchange with the app's own information server. No such server exists for this app,
	/// so every command is answered with an error.
	/// </summary>
	public static class ServerExchange
	{
		public static void DoCmd(ServerCmd cmd, EncryptRequestType encrypt, ServerResponceDelegate callback, params object[] args)
		{
			Logger.Write(LogLevel.TRACE, "ServerExchange." + cmd + ": no server");
			callback?.Invoke(new ServerResponce { isError = true });
		}
	}
}
