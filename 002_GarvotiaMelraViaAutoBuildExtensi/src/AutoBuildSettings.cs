/*
 * Holds the extension's build options in one lazily created instance and stores them in a registry
 * key, one value per public property, named after that property. Loading, saving, cloning and
 * copying all walk the same reflected property list, so any public settable property added here is
 * persisted and copied automatically. Loading from the registry or from a copy raises
 * SettingsChanged; saving does not.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	internal class AutoBuildSettings
	{
		/// <summary>
		/// Created on first access of Settings; the constructor is private, so other instances come
		/// only from Clone.
		/// </summary>
		private static readonly Lazy<AutoBuildSettings> s_instance = new Lazy<AutoBuildSettings>(() => new AutoBuildSettings());
		public static AutoBuildSettings Settings => s_instance.Value;
		public event EventHandler SettingsChanged;

		/// <summary>
		/// Joins key and value when a dictionary entry is stored as one string, e.g.
		/// {"App":"Release"} becomes "App|Release".
		/// </summary>
		private const char ValueRegistryCharSeparator = '|';

		private AutoBuildSettings()
		{
			ProjectsConfigurations = new Dictionary<string, string>();

			SetDefaults();
		}

		/// <summary>
		/// RootFile is left null here, so it is not written to the registry until assigned.
		/// </summary>
		private void SetDefaults()
		{
			IncludeDebugLibraries = false;
			IncludeReleaseLibraries = false;
			StopOnError = false;
			StopOnOutOfOrderBuildDefinition = true;
			ForceRebuild = false;
			InstallAfterBuild = true;
			SilentBuild = true;
			UpdateAssemblyVersion = false;
			GetVersionFromWixFile = false;
			UseVisualStudioOutputLog = true;
			OpenOutputWindowAutomatically = true;
			VerboseLevel = 1;
			OpenSolutionOnBuildFailed = false;
			CollectWarningStats = true;
			ParallelBuild = true;
			SaveFilesBeforeBuild = true;
			ForceMoveLockedFiles = true;
			UpdateFlareFiles = false;
		}


		private IList<PropertyInfo> GetAllProperties()
		{
			return typeof(AutoBuildSettings).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.SetProperty);
		}

		public void LoadFromRegistry(RegistryKey key)
		{
			var properties = GetAllProperties();

			foreach (var property in properties)
			{
				// A missing value comes back null and leaves the current or default setting
				// unchanged.
				var registryValue = key.GetValue(property.Name);
				if (registryValue != null)
				{
					object value = registryValue;
					if (property.PropertyType == typeof(bool))
					{
						// Booleans are saved as DWord, so any nonzero number reads back as true.
						value = Convert.ToBoolean(registryValue);
					}
					else if (property.PropertyType == typeof(Dictionary<string, string>))
					{
						value = GetDictionaryFromRegistry(registryValue);
					}

					property.SetValue(this, value);
				}
			}

			// Raised once after all properties are read, even if the key held none of them.
			OnSettingsChanged();
		}

		public void SaveToRegistry(RegistryKey key)
		{
			var properties = GetAllProperties();

			foreach (var property in properties)
			{
				var registryValueKind = GetRegistryValueKind(property);
				var valueToSave = GetValueToSave(property);

				// Null values are skipped, so an unset RootFile leaves any earlier registry value
				// in place.
				if (valueToSave != null)
				{
					key.SetValue(property.Name, valueToSave, registryValueKind);
				}
			}
		}

		private static RegistryValueKind GetRegistryValueKind(PropertyInfo property)
		{
			// Bool and int properties fall through to DWord.
			var registryValueKind = RegistryValueKind.DWord;
			if (property.PropertyType == typeof(string))
			{
				registryValueKind = RegistryValueKind.String;
			}
			else if (property.PropertyType == typeof(Dictionary<string, string>))
			{
				registryValueKind = RegistryValueKind.MultiString;
			}

			return registryValueKind;
		}

		private object GetValueToSave(PropertyInfo property)
		{
			object value = property.GetValue(this);
			if (value == null)
				return null;

			if (property.PropertyType == typeof(Dictionary<string, string>))
			{
				return (value as Dictionary<string, string>)?.Select(x => $"{x.Key}{ValueRegistryCharSeparator}{x.Value}").ToArray();
			}

			return value;
		}

		private object GetDictionaryFromRegistry(object registryValue)
		{
			// Anything other than a string array, such as a value written with another kind,
			// yields an empty dictionary.
			if (!(registryValue is string[] strings))
				return new Dictionary<string, string>();

			var dictionary = new Dictionary<string, string>(strings.Length);
			// Only the first two fields of each split row are used, rows without a separator are
			// dropped, and a repeated key keeps the later row's value.
			foreach (string[] data in strings.Select(row => row.Split(ValueRegistryCharSeparator)).Where(data => data.Length >= 2))
			{
				dictionary[data[0]] = data[1];
			}
			return dictionary;
		}

		public string RootFile { get; set; }
		public bool IncludeReleaseLibraries { get; set; }

		public bool IncludeDebugLibraries { get; set; }

		public bool StopOnError { get; set; }

		public bool ForceRebuild { get; set; }

		public bool InstallAfterBuild { get; set; }

		public bool SilentBuild { get; set; }

		public bool UpdateAssemblyVersion { get; set; }

		public bool GetVersionFromWixFile { get; set; }

		public bool UseVisualStudioOutputLog { get; set; }

		public bool OpenOutputWindowAutomatically { get; set; }
		public bool OpenSolutionOnBuildFailed { get; set; }

		public int VerboseLevel { get; set; }

		public bool CollectWarningStats { get; set; }

		public bool ForceMoveLockedFiles { get; set; }

		public bool SaveFilesBeforeBuild { get; set; }

		public bool ParallelBuild { get; set; }

		public bool UpdateFlareFiles { get; set; }

		public Dictionary<string, string> ProjectsConfigurations { get; set; }

		public bool StopOnOutOfOrderBuildDefinition { get; set; }

		public AutoBuildSettings Clone()
		{
			AutoBuildSettings copy = new AutoBuildSettings();
			var properties = GetAllProperties();
			foreach (var property in properties)
			{
				// Copies references, so the clone shares the same ProjectsConfigurations
				// dictionary instance with the original.
				property.SetValue(copy, property.GetValue(this));
			}
			return copy;
		}

		public void LoadFromCopy(AutoBuildSettings copy)
		{
			// trying to load from itself
			if (copy == this)
				return;

			var properties = GetAllProperties();
			foreach (var property in properties)
			{
				// Like Clone, this takes the dictionary reference from copy rather than copying
				// its entries.
				property.SetValue(this, property.GetValue(copy));
			}

			OnSettingsChanged();
		}

		protected virtual void OnSettingsChanged()
		{
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
