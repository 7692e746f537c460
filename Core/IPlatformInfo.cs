using System;

namespace Core
{
	/// <summary>
	/// What the platform head hands the shared code: its folders, files, version and UI thread.
	/// </summary>
	public interface IPlatformInfo
	{
		/// <summary>Folder of the app's own data: settings, local store, log.</summary>
		string AppFolder { get; }

		/// <summary>Folder of the key files, also the documents folder that exports are written to.</summary>
		string SdcardCertFolder { get; }

		/// <summary>True on Android 10 (Q) or later, where shared files go through the media store.</summary>
		bool AndroidQorLater { get; }

		string PathCombine(string path1, string path2);

		bool FileExists(string path);

		void FileDelete(string path);

		/// <summary>Whether a file of this name exists in the shared documents store.</summary>
		bool ExternalFileExists(string fileName);

		/// <summary>Empty when the app has the permissions it needs, else the message to show.</summary>
		string CheckPermission();

		string GetVersion();

		void InvokeOnMainThread(Action action);

		/// <summary>Opens the uri in the app that handles it; false when none can.</summary>
		bool IsOpenUri(string uri);

		/// <summary>Prints the view (a Xamarin.Forms view) as a job of this name.</summary>
		void Print(object view, string jobName);
	}
}
