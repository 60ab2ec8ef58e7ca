// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.AddressableAssets), which is not on
// this machine: only the members that the plugin and the start call, doing their plain work without a renderer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine {
	public class Object {
		public string name {get; set;}

		// A missing object converts to false.
		public static implicit operator bool(Object obj) => obj != null;

		// The engine calls messages such as Start and Awake by name, private ones too.
		internal void SendMessage(string methodName) {
			GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
				?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
		}
	}

	public sealed class GameObject : Object {
		readonly List<Component> components = new();
		public Transform transform {get;}

		public GameObject(string name) {
			this.name = name;
			transform = AddComponent<Transform>();
		}

		// Runs the new component's Start, as the engine does by the first frame.
		public T AddComponent<T>() where T : Component, new() {
			T component = new() {name = name, gameObject = this};
			components.Add(component);
			component.SendMessage("Start");
			return component;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

		// The object itself first, then its children depth-first.
		public T[] GetComponentsInChildren<T>(bool includeInactive) => Hierarchy().SelectMany(obj => obj.components.OfType<T>()).ToArray();

		IEnumerable<GameObject> Hierarchy() => transform.children.SelectMany(child => child.gameObject.Hierarchy()).Prepend(this);
	}

	public class Component : Object {
		public GameObject gameObject {get; internal set;}
	}

	public class Transform : Component {
		internal readonly List<Transform> children = new();

		public void SetParent(Transform parent) => parent.children.Add(this);
	}

	public class MonoBehaviour : Component {}

	public class Renderer : Component {}

	public class ScriptableObject : Object {
		// Runs the new instance's Awake, as the engine does.
		public static T CreateInstance<T>() where T : ScriptableObject, new() {
			T instance = new();
			instance.SendMessage("Awake");
			return instance;
		}
	}

	public class Shader : Object {}

	public class Material : Object {
		public Shader shader {get; set;}
	}

	public class Mesh : Object {}

	public class Sprite : Object {}

	// Holds no art: each path asked for gets a blank asset named after it, the same object every time. A bundle loaded
	// from a stream reads each new asset from it, so the stream must stay open as long as the bundle is used.
	public class AssetBundle : Object {
		readonly Dictionary<string, Object> assets = new();
		Stream stream;

		public static AssetBundle LoadFromStream(Stream stream) {
			ArgumentNullException.ThrowIfNull(stream);
			return new AssetBundle {stream = stream};
		}

		public T LoadAsset<T>(string name) where T : Object, new() {
			if(!assets.TryGetValue(name, out Object asset)) {
				stream?.Seek(0, SeekOrigin.Begin);
				assets[name] = asset = new T {name = name};
			}
			return (T)asset;
		}
	}
}

namespace UnityEngine.Rendering {
	public enum ShadowCastingMode {Off, On}
}

namespace UnityEngine.ResourceManagement.AsyncOperations {
	public readonly struct AsyncOperationHandle<T> {
		readonly T result;

		public AsyncOperationHandle(T result) => this.result = result;

		public T WaitForCompletion() => result;
	}
}

namespace UnityEngine.AddressableAssets {
	public static class Addressables {
		// The game's content: a blank asset for each key, the same object every time.
		static readonly AssetBundle content = new();

		public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new() => new(content.LoadAsset<T>((string)key));
	}
}
