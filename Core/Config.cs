using Core.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Core
{
	/// <summary>
	/// Application settings. Values has the defaults, read over from settings.json in the
	/// platform's app folder by init and written back by Save.
	/// </summary>
	public static class Config
	{
		public const string SettingsFile = "settings.json";

		public static IPlatformInfo PlatformInfo = null;

#if DEBUG
		public static bool isDebugMode = true;
#else
		public static bool isDebugMode = false;
#endif

		public static readonly ValueList Values = new ValueList();

		private static readonly object _lock = new object();

		public static void init(IPlatformInfo platformInfo, DataIO.SQLiteConnection connection, EmptyDelegate callback)
		{
			PlatformInfo = platformInfo;
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Load();
			DataIO.LocalStore.init(connection);
			callback?.Invoke();
		}

		public static void init(EmptyDelegate callback)
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Load();
			DataIO.LocalStore.init(null);
			callback?.Invoke();
		}

		private static string SettingsPath
		{
			get
			{
				if (PlatformInfo == null)
				{
					return null;
				}
				return PlatformInfo.PathCombine(PlatformInfo.AppFolder, SettingsFile);
			}
		}

		private static void Load()
		{
			string path = SettingsPath;
			if (path == null || !File.Exists(path))
			{
				return;
			}
			try
			{
				lock (_lock)
				{
					JObject obj = JObject.Parse(File.ReadAllText(path));
					foreach (JProperty prop in obj.Properties())
					{
						Values[prop.Name] = prop.Value.ToObject<object>();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogException("Config.Load", ex);
			}
		}

		public static void Save()
		{
			string path = SettingsPath;
			if (path == null)
			{
				return;
			}
			try
			{
				lock (_lock)
				{
					JObject obj = new JObject();
					foreach (KeyValuePair<string, Setting> item in Values.Settings)
					{
						obj[item.Key] = item.Value.Value == null ? JValue.CreateNull() : JToken.FromObject(item.Value.Value);
					}
					File.WriteAllText(path, obj.ToString(Formatting.Indented));
				}
			}
			catch (Exception ex)
			{
				Logger.LogException("Config.Save", ex);
			}
		}

		public class Setting
		{
			public object Value { get; set; }
		}

		public class ValueList
		{
			public readonly Dictionary<string, Setting> Settings = new Dictionary<string, Setting>
			{
				{ "DBFile", new Setting { Value = "jalvorio.db3" } },
				{ "SyncLocalStore", new Setting { Value = true } },
				{ "DemoID", new Setting { Value = 0L } },
				{ "SavedCertificate", new Setting { Value = string.Empty } },
				{ "FiscalServerUrl", new Setting { Value = "https://fs.tax.gov.ua:8643/fs" } },
				{ "VersionUrl", new Setting { Value = "https://tax.gov.ua/data/material/000/357/453416/Version.txt" } }
			};

			public object this[string name]
			{
				get
				{
					return Settings.TryGetValue(name, out Setting setting) ? setting.Value : null;
				}
				set
				{
					if (Settings.TryGetValue(name, out Setting setting))
					{
						setting.Value = value;
					}
					else
					{
						Settings[name] = new Setting { Value = value };
					}
				}
			}
		}
	}
}
