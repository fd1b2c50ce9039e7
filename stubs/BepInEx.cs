// Stand-in for the plug-in loader (BepInEx): the plug-in base class, its settings kept in memory and
// a log that prints one line to standard output.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }

		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = Version;
		}
	}

	public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
	{
		public ConfigFile Config { get; } = new ConfigFile();
		protected ManualLogSource Logger { get; }

		protected BaseUnityPlugin()
		{
			BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
			Logger = new ManualLogSource(metadata != null ? metadata.Name : GetType().Name);
		}
	}
}

namespace BepInEx.Configuration
{
	public class ConfigEntry<T>
	{
		public T Value { get; set; }
	}

	public class ConfigFile
	{
		// Every bound setting under its section and key.
		public Dictionary<(string Section, string Key), object> Entries { get; } = new Dictionary<(string Section, string Key), object>();

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			// The entry always starts at the default and the description is dropped; BepInEx's
			// ConfigFile instead takes a saved value from its config file when one exists.
			ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
			Entries[(section, key)] = entry;
			return entry;
		}
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		public string SourceName { get; }

		public ManualLogSource(string sourceName)
		{
			SourceName = sourceName;
		}

		public void LogInfo(object data) { Log("Info", data); }

		public void LogWarning(object data) { Log("Warning", data); }

		private void Log(string level, object data)
		{
			System.Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
		}
	}
}
