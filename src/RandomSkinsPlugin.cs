/*
 * Loads an embedded asset bundle, gives some of its materials the game's HGStandard shader, adds
 * display names for three skins by hooking Language.LoadStrings, and appends three skins to the
 * "MercBody" body once the body catalog is available. Start loads the bundle before anything else
 * runs, because the shader swap and all three skin builders read from the static assetBundle. Each
 * builder finds the body prefab, its model and ModelSkinController, fills a new SkinDef with
 * bundle meshes and materials mapped to renderer indices, then grows the controller's skins array
 * and writes it back to BodyCatalog.skins. TryCatchThrow wraps a failing field assignment in
 * FieldException so the log can name that field.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using BepInEx;
using RoR2;
using MonoMod.RuntimeDetour.HookGen;

namespace RandomSkins;

/// <summary>
/// BepInEx uses the first argument as the plugin's unique id, so changing it makes the loader see a
/// different plugin.
/// </summary>
[BepInPlugin("com.ObmeVio.RandomSkins", "RandomSkins", "1.0.0")]
public class RandomSkinsPlugin : BaseUnityPlugin {

	/// <summary>
	/// Set at the start of Start; it stays null until then.
	/// </summary>
	internal static RandomSkinsPlugin Instance {get; private set;}
	/// <summary>
	/// Yields null while Instance is unset, so a logging call made before Start would throw
	/// NullReferenceException. The only callers run from the catalog callback, which is registered
	/// after Instance is assigned.
	/// </summary>
	internal static BepInEx.Logging.ManualLogSource InstanceLogger {
		get => Instance?.Logger;
	}

	/// <summary>
	/// Loaded once in Start and read by ReplaceShaders and every skin builder.
	/// </summary>
	static AssetBundle assetBundle;
	// The bundle reads its assets from this stream, so it stays open as long as the bundle.
	static Stream assetBundleStream;
    /// <summary>
    /// Gathers every material whose shader LoadMaterialsWithReplacedShader has replaced.
    /// </summary>
    static readonly List<Material> materialsWithRoRShader = new();

	/// <summary>
	/// Instance is assigned first so that InstanceLogger works in the callbacks registered below.
	/// </summary>
	void Start() {
		Instance = this;

		// The name must match the embedded resource's manifest name exactly, including its
		// namespace prefix.
		assetBundleStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RandomSkins.obmeviorandomskins");
		assetBundle = AssetBundle.LoadFromStream(assetBundleStream);

		// Catalog needs to be available
		BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

        // Add Language Tokens
        HookEndpointManager.Add(
            typeof(Language).GetMethod("LoadStrings"),
            (Action<Action<Language>, Language>)LanguageLoadStrings
        );

		// Runs last, after assetBundle has been loaded.
		ReplaceShaders();
	}

	/// <summary>
	/// The listed paths are the same material paths the skin builders load for their renderer
	/// infos.
	/// </summary>
	static void ReplaceShaders() {
		LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
			"Assets/Resources/zenitsu/MatZen.mat",
			"Assets/Resources/zenitsu/MatNichirin.mat",
			"Assets/Resources/Sasuke/Mat Sasuke n Sword.mat",
			"Assets/Resources/Vergil/Yamato.mat",
			"Assets/Resources/Vergil/Vergil.mat");
	}

	/// <summary>
	/// WaitForCompletion blocks until the Addressables shader load finishes, so the shader is ready
	/// before any material is changed. If a path is missing from the bundle, LoadAsset returns
	/// null, setting mat.shader throws, and no later material in the list gets processed.
	/// </summary>
	static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths) {
		Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
		foreach(string materialPath in materialPaths) {
			Material mat = assetBundle.LoadAsset<Material>(materialPath);
			mat.shader = shader;
			materialsWithRoRShader.Add(mat);
		}
	}

    /// <summary>
    /// orig runs first so the game's own strings are loaded, and the skin names are set on top of
    /// them. Each language gets the three default names, and the switch then replaces some of them
    /// for particular languages.
    /// </summary>
    static void LanguageLoadStrings(Action<Language> orig, Language self) {
        orig(self);
        self.SetStringByToken("OBMEVIO_SKIN_ZENITSU_NAME", "DrippySlayer");
        self.SetStringByToken("OBMEVIO_SKIN_SASUKE_NAME", "ImOutOfChakraGuy");
        self.SetStringByToken("OBMEVIO_SKIN_VERGIL_NAME", "TheStormIsApproaching");
        
        // ToLower makes the match ignore case: a language named "ES" also reaches the "es" case,
        // which replaces the Zenitsu and Vergil names while Sasuke keeps its default.
        switch(self.name.ToLower()) {
            case "es":
                self.SetStringByToken("OBMEVIO_SKIN_ZENITSU_NAME", "TieneUnFlowKbron");
                self.SetStringByToken("OBMEVIO_SKIN_VERGIL_NAME", "CuidaoConLaTormenta");
                break;
        }
    }

	/// <summary>
	/// Never calls orig, so SkinDef's own Awake is skipped entirely while this hook is attached.
	/// </summary>
	static void Nothing(Action<SkinDef> orig, SkinDef self) {}

	/// <summary>
	/// The hook has to be attached before the builders call
	/// ScriptableObject.CreateInstance&lt;SkinDef&gt;, which triggers Awake, and detached
	/// afterwards so every other SkinDef runs its normal Awake. The builders catch all of their own
	/// exceptions, so a failing skin does not stop the later ones and Remove is still reached.
	/// </summary>
	static void BodyCatalogInit() {
		// SkinDef.Awake() would get called when creating the skins
		// Disable that by hooking it with an empty method, then remove the hook
		MethodInfo awake = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
		HookEndpointManager.Add(awake, (Action<Action<SkinDef>, SkinDef>)Nothing);

		AddMercBodyZenitsuSkin();
		AddMercBodySasukeSkin();
		AddMercBodyVergilSkin();

		HookEndpointManager.Remove(awake, (Action<Action<SkinDef>, SkinDef>)Nothing);
	}

	/// <summary>
	/// Returns with a warning when the prefab, ModelLocator or ModelSkinController is missing. Any
	/// other failure is caught at the bottom, logged, and the skin is not added, because the array
	/// is only grown after every field has been set.
	/// </summary>
	static void AddMercBodyZenitsuSkin() {
		string bodyPrefabName = "MercBody";
		string skinName = "Zenitsu";

		try { // Catch Exceptions to output a warning
			GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyPrefabName);
			// The bool conversion uses Unity's null check, which also treats destroyed
			// objects as missing.
			if(!bodyPrefab) {
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyPrefabName}\" doesn't exist");
				return;
			}
			ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
			if(!modelLocator) {
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
				return;
			}

			// If modelTransform is unset this line throws, and the general catch below logs the
			// exception.
			GameObject model = modelLocator.modelTransform.gameObject;
			// Uses Unity's bool conversion as well, so a destroyed model counts as missing.
			ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
			if(!modelSkinController) {
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
				return;
			}
			// Passing true also returns renderers on inactive children. The fixed indices below
			// depend on the order of this array, and they need at least five entries.
			Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

			// The Awake hook attached in BodyCatalogInit is active here, so Awake does not run on
			// this instance.
			SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

			// LoadAsset returns null for a missing path without throwing, so a wrong icon path
			// produces a skin without an icon instead of a FieldException.
			TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\RandomSkins\\Icons\\ZenitsuIcon.png"));
			skin.name = skinName;
			skin.nameToken = "OBMEVIO_SKIN_ZENITSU_NAME";
			skin.rootObject = model;
			TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
			TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
			TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
			// Renderers 3 and 4 get bundle materials and cast shadows. Renderers 0 to 2 get no
			// material and have shadow casting turned off. If the model has fewer than five
			// renderers, the index throws and the error is reported as "Renderer Infos".
			TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
			{
				new CharacterModel.RendererInfo
				{
					defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/zenitsu/MatZen.mat"),
					defaultShadowCastingMode = ShadowCastingMode.On,
					ignoreOverlays = false,
					renderer = renderers[3]
				},
				new CharacterModel.RendererInfo
				{
					defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/zenitsu/MatNichirin.mat"),
					defaultShadowCastingMode = ShadowCastingMode.On,
					ignoreOverlays = false,
					renderer = renderers[4]
				},
				new CharacterModel.RendererInfo
				{
					defaultMaterial = null,
					defaultShadowCastingMode = ShadowCastingMode.Off,
					ignoreOverlays = false,
					renderer = renderers[0]
				},
				new CharacterModel.RendererInfo
				{
					defaultMaterial = null,
					defaultShadowCastingMode = ShadowCastingMode.Off,
					ignoreOverlays = false,
					renderer = renderers[1]
				},
				new CharacterModel.RendererInfo
				{
					defaultMaterial = null,
					defaultShadowCastingMode = ShadowCastingMode.Off,
					ignoreOverlays = false,
					renderer = renderers[2]
				},
			});		
			// Each mesh goes to the same renderer index as its renderer info above, 3 and 4.
			TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
			{
				new SkinDef.MeshReplacement
				{
					mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RandomSkins\\Meshes\\Plane.001.mesh"),
					renderer = renderers[3]
				},
				new SkinDef.MeshReplacement
				{
					mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RandomSkins\\Meshes\\NICHIRIN.mesh"),
					renderer = renderers[4]
				}
			});
			TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
			TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

			// Array.Resize allocates a new array and updates the controller's field to point to
			// it. For example, 2 existing skins become a length of 3, and the new skin goes into
			// index 2.
			Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
			modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
			// The body's catalog entry is set to the new array so it matches the controller's
			// grown list.
			BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
		} catch(FieldException field) {
			// Message carries the field label given to TryCatchThrow, and InnerException holds the
			// original error.
			InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
			InstanceLogger.LogWarning("Field causing issue: " + field.Message);
			InstanceLogger.LogError(field.InnerException);
		} catch(Exception e) {
			// Covers failures outside TryCatchThrow, such as a missing modelTransform or a failed
			// catalog update.
			InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
			InstanceLogger.LogError(e);
		}
	}
	/// <summary>
	/// Follows the same steps and failure handling as the Zenitsu builder, but sets up only
	/// renderers 3 and 4 and leaves renderers 0 to 2 out of rendererInfos.
	/// </summary>
	static void AddMercBodySasukeSkin() {
		string bodyPrefabName = "MercBody";
		string skinName = "Sasuke";

		try { // Catch Exceptions to output a warning
			GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyPrefabName);
			if(!bodyPrefab) {
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyPrefabName}\" doesn't exist");
				return;
			}
			ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
			if(!modelLocator) {
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
				return;
			}

			GameObject model = modelLocator.modelTransform.gameObject;
			ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
			if(!modelSkinController) {
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
				return;
			}
			Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

			SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

			TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\RandomSkins\\Icons\\SasukeIcon.png"));
			skin.name = skinName;
			skin.nameToken = "OBMEVIO_SKIN_SASUKE_NAME";
			skin.rootObject = model;
			TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
			TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
			TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
			TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
			{
				new CharacterModel.RendererInfo
				{
					// Both renderers 3 and 4 use this one material.
					defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Sasuke/Mat Sasuke n Sword.mat"),
					defaultShadowCastingMode = ShadowCastingMode.On,
					ignoreOverlays = false,
					renderer = renderers[3]
				},
				new CharacterModel.RendererInfo
				{
					defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Sasuke/Mat Sasuke n Sword.mat"),
					defaultShadowCastingMode = ShadowCastingMode.On,
					ignoreOverlays = false,
					renderer = renderers[4]
				}
			});		
			TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
			{
				new SkinDef.MeshReplacement
				{
					mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RandomSkins\\Meshes\\5_+Left Arm.Left Arm_1_0_0.001.mesh"),
					renderer = renderers[3]
				},
				new SkinDef.MeshReplacement
				{
					mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RandomSkins\\Meshes\\5_-Sword Right Hand.Sword Right Hand_1_0_0.mesh"),
					renderer = renderers[4]
				}
			});
			TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
			TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

			Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
			modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
			BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
		} catch(FieldException field) {
			InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
			InstanceLogger.LogWarning("Field causing issue: " + field.Message);
			InstanceLogger.LogError(field.InnerException);
		} catch(Exception e) {
			InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
			InstanceLogger.LogError(e);
		}
	}
	/// <summary>
	/// Follows the same steps as the Sasuke builder, with its own icon, name token, two materials
	/// and two meshes on renderers 3 and 4.
	/// </summary>
	static void AddMercBodyVergilSkin() {
		string bodyPrefabName = "MercBody";
		string skinName = "Vergil";

		try { // Catch Exceptions to output a warning
			GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyPrefabName);
			if(!bodyPrefab) {
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyPrefabName}\" doesn't exist");
				return;
			}
			ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
			if(!modelLocator) {
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
				return;
			}

			GameObject model = modelLocator.modelTransform.gameObject;
			ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
			if(!modelSkinController) {
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
				return;
			}
			Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

			SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

			TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\RandomSkins\\Icons\\VergilIcon.png"));
			skin.name = skinName;
			skin.nameToken = "OBMEVIO_SKIN_VERGIL_NAME";
			skin.rootObject = model;
			TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
			TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
			TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
			TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
			{
				new CharacterModel.RendererInfo
				{
					defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Vergil/Yamato.mat"),
					defaultShadowCastingMode = ShadowCastingMode.On,
					ignoreOverlays = false,
					renderer = renderers[3]
				},
				new CharacterModel.RendererInfo
				{
					defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Vergil/Vergil.mat"),
					defaultShadowCastingMode = ShadowCastingMode.On,
					ignoreOverlays = false,
					renderer = renderers[4]
				}
			});		
			TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
			{
				new SkinDef.MeshReplacement
				{
					mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RandomSkins\\Meshes\\YAMATO.mesh"),
					renderer = renderers[3]
				},
				new SkinDef.MeshReplacement
				{
					mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RandomSkins\\Meshes\\VERGIL.mesh"),
					renderer = renderers[4]
				}
			});
			TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
			TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

			Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
			modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
			BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
		} catch(FieldException field) {
			InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
			InstanceLogger.LogWarning("Field causing issue: " + field.Message);
			InstanceLogger.LogError(field.InnerException);
		} catch(Exception e) {
			InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyPrefabName}\"");
			InstanceLogger.LogError(e);
		}
	}

	/// <summary>
	/// Lets the builders tell a labelled field failure apart from any other exception, so they can
	/// log the field name separately.
	/// </summary>
	class FieldException : Exception {
		public FieldException(string message, Exception innerException) : base(message, innerException) { }
	}

	/// <summary>
	/// A null action does nothing. Any exception is rethrown as a FieldException, which ends the
	/// whole builder at its outer catch. For example, if the model has only four renderers,
	/// renderers[4] throws IndexOutOfRangeException, this wraps it as "Renderer Infos", and the
	/// builder logs that label and skips adding the skin.
	/// </summary>
	static void TryCatchThrow(string message, Action action) {
		try {
			action?.Invoke();
		} catch (Exception e) {
			throw new FieldException(message, e);
		}
	}
}
