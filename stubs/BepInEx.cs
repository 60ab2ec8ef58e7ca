// Stand-in for the BepInEx plug-in loader, which is not on this machine: the plug-in attribute, the plug-ins' base
// class and their log source, which writes to the console as the loader's console does.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx {
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute {
		public string GUID {get;}
		public string Name {get;}
		public string Version {get;}

		public BepInPlugin(string GUID, string Name, string Version) {
			this.GUID = GUID;
			this.Name = Name;
			this.Version = Version;
		}
	}

	public class BaseUnityPlugin : MonoBehaviour {
		protected Logging.ManualLogSource Logger {get;}

		protected BaseUnityPlugin() {
			Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
		}
	}
}

namespace BepInEx.Logging {
	public class ManualLogSource {
		public string SourceName {get;}

		public ManualLogSource(string sourceName) => SourceName = sourceName;

		public void LogWarning(object data) => Log("Warning", data);

		public void LogError(object data) => Log("Error", data);

		void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
	}
}
