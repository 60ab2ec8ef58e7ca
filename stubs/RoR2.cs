// Stand-in for the game's own types (RoR2) that the plugin and the start use; the game is not on this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2 {
	public enum BodyIndex {None = -1}

	// Runs each callback once the resource is available, at once if it already is.
	public class ResourceAvailability {
		bool available;
		Action onAvailable;

		public void CallWhenAvailable(Action callback) {
			if(available) {
				callback();
			} else {
				onAvailable += callback;
			}
		}

		public void MakeAvailable() {
			available = true;
			onAvailable?.Invoke();
			onAvailable = null;
		}
	}

	public static class BodyCatalog {
		public static ResourceAvailability availability = new();
		static GameObject[] bodyPrefabs = Array.Empty<GameObject>();
		// One skin array per body index.
		public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

		// The game's part: fills the catalog from the body prefabs, each with its model's skins, and makes it available.
		public static void Init(params GameObject[] prefabs) {
			bodyPrefabs = prefabs;
			skins = prefabs.Select(prefab => prefab.GetComponent<ModelLocator>()?.modelTransform?.gameObject
				.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
			availability.MakeAvailable();
		}

		public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);

		public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
	}

	public class ModelLocator : MonoBehaviour {
		public Transform modelTransform;
	}

	public class ModelSkinController : MonoBehaviour {
		public SkinDef[] skins = Array.Empty<SkinDef>();
	}

	public class CharacterModel : MonoBehaviour {
		public struct RendererInfo {
			public Material defaultMaterial;
			public ShadowCastingMode defaultShadowCastingMode;
			public bool ignoreOverlays;
			public Renderer renderer;
		}
	}

	public class UnlockableDef : ScriptableObject {}

	public class SkinDef : ScriptableObject {
		public Sprite icon;
		public string nameToken;
		public GameObject rootObject;
		public SkinDef[] baseSkins;
		public UnlockableDef unlockableDef;
		public GameObjectActivation[] gameObjectActivations;
		public CharacterModel.RendererInfo[] rendererInfos;
		public MeshReplacement[] meshReplacements;
		public MinionSkinReplacement[] minionSkinReplacements;
		public ProjectileGhostReplacement[] projectileGhostReplacements;
		// Set by Awake, which the engine runs when the skin is created.
		public bool awoken;

		public struct GameObjectActivation {}

		public struct MeshReplacement {
			public Renderer renderer;
			public Mesh mesh;
		}

		public struct MinionSkinReplacement {}

		public struct ProjectileGhostReplacement {}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void Awake() => awoken = true;
	}

	public class Language {
		public readonly string name;
		readonly Dictionary<string, string> stringsByToken = new();

		public Language(string name) => this.name = name;

		// Loads the language's own strings anew; the stand-in has none, so only what hooks set afterwards stays.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LoadStrings() => stringsByToken.Clear();

		public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

		// A token with no string reads as itself.
		public string GetLocalizedStringByToken(string token) => stringsByToken.GetValueOrDefault(token, token);
	}
}
