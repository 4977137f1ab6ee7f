// Small working replacement for the BepInEx mod loader's parts that a plug-in uses: the plug-in
// base class, its settings file (read, written, reloaded, range-checked, with change events) and its log.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		/// <summary>
		/// The version argument is dropped; BepInEx's attribute keeps it as its Version property.
		/// </summary>
		public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);

		public string GUID { get; }
		public string Name { get; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
		}

		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}

	public static class Paths
	{
		// BepInEx/config in the game's folder: here, the current one.
		public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
	}

	public static class ThreadingHelper
	{
		public static ISynchronizeInvoke SynchronizingObject { get; } = new AtOnce();

		// The stand-in game has one thread, so a call runs at once.
		private sealed class AtOnce : ISynchronizeInvoke
		{
			public bool InvokeRequired => false;
			public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
			public IAsyncResult BeginInvoke(Delegate method, object[] args) => Task.FromResult(Invoke(method, args));
			public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;
		}
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		private readonly string _source;

		public ManualLogSource(string sourceName) => _source = sourceName;

		public void LogInfo(object data) => Log("Info", data);
		public void LogWarning(object data) => Log("Warning", data);
		public void LogError(object data) => Log("Error", data);

		/// <summary>
		/// Writes straight to the console; BepInEx's log source passes each message to its
		/// registered listeners instead.
		/// </summary>
		private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
	}
}

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		private static readonly ManualLogSource Log = new("BepInEx");
		private readonly List<ConfigEntryBase> _entries = new();
		private Dictionary<(string, string), string> _saved = new();

		public ConfigFile(string configPath)
		{
			ConfigFilePath = configPath;
			if (File.Exists(configPath))
				Read();
		}

		public string ConfigFilePath { get; }
		public bool SaveOnConfigSet { get; set; } = true;

		public event EventHandler SettingChanged;
		public event EventHandler ConfigReloaded;

		// A saved value that can't be read, or lies out of range, gives way to the default or the range.
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
		{
			if (_entries.OfType<ConfigEntry<T>>().FirstOrDefault(entry => entry.Section == section && entry.Key == key) is { } bound)
				return bound;
			ConfigEntry<T> entry = new(this, section, key, defaultValue, configDescription);
			Load(entry);
			_entries.Add(entry);
			return entry;
		}

		public void Reload()
		{
			Read();
			foreach (ConfigEntryBase entry in _entries)
				Load(entry);
			ConfigReloaded?.Invoke(this, EventArgs.Empty);
		}

		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			using StreamWriter writer = new(ConfigFilePath);
			foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section).OrderBy(section => section.Key))
			{
				writer.WriteLine($"[{section.Key}]");
				foreach (ConfigEntryBase entry in section)
				{
					writer.WriteLine();
					writer.WriteLine($"## {entry.Description?.Description}");
					writer.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
				}
				writer.WriteLine();
			}
		}

		internal void OnSettingChanged(ConfigEntryBase entry)
		{
			// Passes EventArgs.Empty, where BepInEx passes SettingChangedEventArgs naming the
			// changed setting; no per-entry SettingChanged event is raised either.
			SettingChanged?.Invoke(this, EventArgs.Empty);
			if (SaveOnConfigSet)
				Save();
		}

		private void Read()
		{
			Dictionary<(string, string), string> saved = new();
			string section = "";
			foreach (string line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim()))
			{
				int equals = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]"))
					section = line[1..^1];
				else if (!line.StartsWith("#") && equals > 0)
					saved[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
			}
			_saved = saved;
		}

		// The entry's saved value, where the file has one.
		private void Load(ConfigEntryBase entry)
		{
			if (!_saved.TryGetValue((entry.Section, entry.Key), out string text))
				return;
			try
			{
				entry.SetSerializedValue(text);
			}
			catch (Exception)
			{
				Log.LogWarning($"Config value of setting \"{entry.Section}.{entry.Key}\" could not be parsed and will be ignored. Value: {text}");
			}
		}
	}

	public abstract class ConfigEntryBase
	{
		protected ConfigEntryBase(string section, string key, ConfigDescription description) =>
			(Section, Key, Description) = (section, key, description);

		public string Section { get; }
		public string Key { get; }
		public ConfigDescription Description { get; }

		public abstract string GetSerializedValue();
		public abstract void SetSerializedValue(string value);
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private readonly ConfigFile _file;
		private T _value;

		internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
			: base(section, key, description) => (_file, _value) = (file, defaultValue);

		public T Value
		{
			get => _value;
			set
			{
				if (Description?.AcceptableValues != null)
					value = (T)Description.AcceptableValues.Clamp(value);
				if (EqualityComparer<T>.Default.Equals(value, _value))
					return;
				_value = value;
				_file.OnSettingChanged(this);
			}
		}

		public override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture);

		public override void SetSerializedValue(string value) =>
			Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value, true)
				: (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
	}

	public class ConfigDescription
	{
		/// <summary>
		/// The tags are dropped, unlike BepInEx's description, which keeps them in Tags.
		/// </summary>
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
			(Description, AcceptableValues) = (description, acceptableValues);

		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		private readonly T _min, _max;

		/// <summary>
		/// No check on the bounds here; BepInEx's range throws an ArgumentException when the
		/// minimum is above the maximum.
		/// </summary>
		public AcceptableValueRange(T minValue, T maxValue) => (_min, _max) = (minValue, maxValue);

		public override object Clamp(object value) =>
			_min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
	}
}
