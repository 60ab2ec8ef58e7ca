// Drives the plugin as the start in example/ does. The plugin, the catalog and the hooks are static, so the tests run
// one at a time.
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test builds fresh bodies and calls Start, which swaps in a new ResourceAvailability that is
/// not yet available, so callbacks waiting on it run only when Host.Start calls BodyCatalog.Init
/// with the new bodies.
/// </summary>
public class RandomSkinsPluginTests {
	/// <summary>
	/// The skins the tests expect after the body's own skin, in this order; Names turns each into
	/// its token, so Vergil gives OBMEVIO_SKIN_VERGIL_NAME.
	/// </summary>
	static readonly string[] added = {"Zenitsu", "Sasuke", "Vergil"};

	// Starts the plugin on a new catalog with these bodies and returns what was logged.
	static string Start(params GameObject[] bodies) {
		StringWriter log = new();
		// The console is redirected before the plugin is created, so its log source, which writes
		// to the console, lands in the returned text.
		Console.SetOut(log);
		BodyCatalog.availability = new ResourceAvailability();
		Host.Start(bodies);
		return log.ToString();
	}

	/// <summary>
	/// Follows the ModelLocator to the model and throws if the body has none, so it is only used on
	/// bodies from BuildMercBody.
	/// </summary>
	static GameObject Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject;

	static string[] Names(Language language) => added.Select(skin => language.GetLocalizedStringByToken($"OBMEVIO_SKIN_{skin.ToUpper()}_NAME")).ToArray();

	[Fact]
	public void StartGivesTheSkinMaterialsTheGameShader() {
		GameObject body = Host.BuildMercBody(5);
		Start(body);
		Shader shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
		// Skip(1) drops the body's own skin, whose renderer infos have no material; Where drops
		// missing materials and Distinct counts a shared one once, so 5 means five different
		// materials.
		Material[] materials = Model(body).GetComponent<ModelSkinController>().skins.Skip(1)
			.SelectMany(skin => skin.rendererInfos).Select(info => info.defaultMaterial).Where(material => material).Distinct().ToArray();
		Assert.Equal(5, materials.Length);
		Assert.All(materials, material => Assert.Same(shader, material.shader));
	}

	[Fact]
	public void SkinsFollowMercBodysOwnInItsControllerAndTheCatalog() {
		GameObject body = Host.BuildMercBody(5), model = Model(body);
		SkinDef own = model.GetComponent<ModelSkinController>().skins.Single();
		Start(body);
		SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
		Assert.Equal(new[] {own.name}.Concat(added), skins.Select(skin => skin.name));
		Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)]);
		Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
		// The model holds no renderer itself, so with five parts the array is MercMesh0 to
		// MercMesh4 and this pair is MercMesh3 and MercMesh4.
		Renderer[] pair = {renderers[3], renderers[4]};
		foreach(SkinDef skin in skins.Skip(1)) {
			Assert.Equal($"OBMEVIO_SKIN_{skin.name.ToUpper()}_NAME", skin.nameToken);
			Assert.Same(model, skin.rootObject);
			Assert.False(skin.awoken);
			Assert.Equal(pair, skin.meshReplacements.Select(replacement => replacement.renderer));
			Assert.Equal(pair, skin.rendererInfos.Take(2).Select(info => info.renderer));
			Assert.All(skin.rendererInfos.Take(2), info => Assert.Equal(ShadowCastingMode.On, info.defaultShadowCastingMode));
		}
		CharacterModel.RendererInfo[] zenitsu = skins[1].rendererInfos;
		// Only the first added skin also lists MercMesh0 to MercMesh2 after the pair, with no
		// material and shadows off; the others list just the pair.
		Assert.Equal(renderers.Take(3), zenitsu.Skip(2).Select(info => info.renderer));
		Assert.All(zenitsu.Skip(2), info => Assert.Equal((null, ShadowCastingMode.Off), (info.defaultMaterial, info.defaultShadowCastingMode)));
		Assert.All(skins.Skip(2), skin => Assert.Equal(2, skin.rendererInfos.Length));
		// CreateInstance sets awoken, so the false seen on the added skins means they were not
		// made through it.
		Assert.True(ScriptableObject.CreateInstance<SkinDef>().awoken);
	}

	[Fact]
	public void NamesAreEnglishWithSpanishInEs() {
		Start(Host.BuildMercBody(5));
		Language en = new("en"), es = new("es"), upperEs = new("ES");
		foreach(Language language in new[] {en, es, upperEs}) {
			language.LoadStrings();
		}
		// Loading again runs the language's own load, which drops what was set before, and sets the names anew.
		es.SetStringByToken("STALE", "stale");
		es.LoadStrings();
		// A token with no string reads as itself, so STALE coming back shows the earlier string
		// was dropped.
		Assert.Equal("STALE", es.GetLocalizedStringByToken("STALE"));
		Assert.Equal(new[] {"DrippySlayer", "ImOutOfChakraGuy", "TheStormIsApproaching"}, Names(en));
		Assert.Equal(new[] {"TieneUnFlowKbron", "ImOutOfChakraGuy", "CuidaoConLaTormenta"}, Names(es));
		// The language named ES gets the same names as es.
		Assert.Equal(Names(es), Names(upperEs));
	}

	[Fact]
	public void SkinThatCannotBeAddedIsLeftOutWithTheWarning() {
		// Both are named MercBody, so the lookup by name finds them; one lacks a ModelLocator, the
		// other's model lacks a ModelSkinController.
		GameObject noLocator = new("MercBody"), noController = new("MercBody");
		noController.AddComponent<ModelLocator>().modelTransform = new GameObject("mdlMerc").transform;
		(GameObject body, string reason)[] cases = {
			(new GameObject("CommandoBody"), "because \"MercBody\" doesn't exist"),
			(noLocator, "to \"MercBody\" because it doesn't have \"ModelLocator\" component"),
			(noController, "to \"MercBody\" because it doesn't have \"ModelSkinController\" component"),
			(Host.BuildMercBody(3), "to \"MercBody\"" + Environment.NewLine + "[Warning:RandomSkins] Field causing issue: Renderer Infos"
				+ Environment.NewLine + "[Error:RandomSkins] System.IndexOutOfRangeException"),
		};
		// Each case starts a catalog holding only that body; with three renderers there is no
		// index 3 or 4 for the pair.
		foreach((GameObject body, string reason) in cases) {
			string log = Start(body);
			Assert.All(added, skin => Assert.Contains($"[Warning:RandomSkins] Failed to add \"{skin}\" skin {reason}", log));
			// Failed skins must appear in no catalog entry.
			Assert.DoesNotContain(BodyCatalog.skins.SelectMany(skins => skins), skin => added.Contains(skin.name));
		}
	}
}
