// The host's part: builds the game's MercBody, starts the plugin as the loader does, fills the body catalog, loads
// the languages "en" and "es", then prints MercBody's skins as the catalog holds them.
using System;
using System.Linq;
using RandomSkins;
using RoR2;
using UnityEngine;

GameObject mercBody = Host.BuildMercBody(5);
Host.Start(mercBody);
Language en = new("en"), es = new("es");
en.LoadStrings();
es.LoadStrings();
foreach(SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(mercBody)]) {
	Console.WriteLine($"{skin.name}: en \"{en.GetLocalizedStringByToken(skin.nameToken)}\", es \"{es.GetLocalizedStringByToken(skin.nameToken)}\"");
	foreach(CharacterModel.RendererInfo info in skin.rendererInfos) {
		Material material = info.defaultMaterial;
		Console.WriteLine($"  renderer {info.renderer.name}: " + (material ? $"material {material.name}, shader {material.shader?.name}" : "no material"));
	}
	foreach(SkinDef.MeshReplacement replacement in skin.meshReplacements) {
		Console.WriteLine($"  renderer {replacement.renderer.name}: mesh {replacement.mesh.name}");
	}
}

public static class Host {
	// MercBody: a ModelLocator pointing at its model, which has the game's own skin in its ModelSkinController and
	// one renderer in each of its parts.
	public static GameObject BuildMercBody(int rendererCount) {
		GameObject body = new("MercBody"), model = new("mdlMerc");
		model.transform.SetParent(body.transform);
		body.AddComponent<ModelLocator>().modelTransform = model.transform;
		for(int i = 0; i < rendererCount; i++) {
			GameObject part = new($"MercMesh{i}");
			part.transform.SetParent(model.transform);
			part.AddComponent<Renderer>();
		}
		SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
		skin.name = "skinMercDefault";
		skin.nameToken = "MERC_SKIN_DEFAULT_NAME";
		skin.rootObject = model;
		skin.rendererInfos = model.GetComponentsInChildren<Renderer>(true).Select(renderer => new CharacterModel.RendererInfo {renderer = renderer}).ToArray();
		skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>();
		model.AddComponent<ModelSkinController>().skins = new[] {skin};
		return body;
	}

	// Starts the plugin as the loader does, then fills the body catalog and makes it available.
	public static void Start(params GameObject[] bodyPrefabs) {
		new GameObject("BepInEx_Manager").AddComponent<RandomSkinsPlugin>();
		BodyCatalog.Init(bodyPrefabs);
	}
}
