/*
 * Backs IPlatformInfo with plain System.IO calls over a new temp folder per instance. It reports
 * AndroidQorLater as false and runs main-thread work at once on the calling thread. Parallel runs
 * are turned off for the whole assembly because the tests share static Config, Crypto and
 * LocalStore state.
 */
using System;
using System.IO;
using Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
	/// <summary>The platform for the tests: an app folder and a key folder under a new temp folder.</summary>
	public class TestPlatform : IPlatformInfo
	{
		public TestPlatform()
		{
			// A new GUID folder each time, not deleted here, so keys and databases of one test
			// never reach another; KeysOnDisk being 1 relies on this.
			string root = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
			AppFolder = Path.Combine(root, "app");
			SdcardCertFolder = Path.Combine(root, "keys");
			Directory.CreateDirectory(AppFolder);
			Directory.CreateDirectory(SdcardCertFolder);
		}

		public string AppFolder { get; }
		public string SdcardCertFolder { get; }
		public bool AndroidQorLater => false;
		public string PathCombine(string path1, string path2) => Path.Combine(path1, path2);
		public bool FileExists(string path) => File.Exists(path);
		public void FileDelete(string path) => File.Delete(path);
		/// <summary>
		/// Looks only in the key folder.
		/// </summary>
		public bool ExternalFileExists(string fileName) => File.Exists(Path.Combine(SdcardCertFolder, fileName));
		public string CheckPermission() => string.Empty;
		public string GetVersion() => "1.0.0.0";
		/// <summary>
		/// Runs synchronously, so callbacks meant for the main thread finish before the caller goes
		/// on.
		/// </summary>
		public void InvokeOnMainThread(Action action) => action();
		public bool IsOpenUri(string uri) => false;
		public void Print(object view, string jobName) { }
	}
}
