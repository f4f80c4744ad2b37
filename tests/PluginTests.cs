/*
 * Checks with xUnit that the plug-in, started and fed by Host.Game as the loader and the game
 * would, builds its extra Enforcer skin once the body catalog is available and keeps its own name
 * string over the language's loaded one. It also checks that a skin which cannot be built is
 * logged and changes nothing, and that wings are hung and removed as skins are applied. The static
 * constructor runs StartPlugin, FillCatalog and LoadStrings once, so every test shares one model
 * and one skins array. Tests that need a fault build a separate body, and the theory swaps the
 * catalog and restores it afterwards. Logged captures the console, which is where the stub logger
 * writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GrandDuchessEnforcer;
using Host;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace Tests
{
    // One class, so the tests run one at a time: the plug-in's state is static and they capture the console.
    public class PluginTests
    {
        /// <summary>
        /// Follows the same order as Main: the plug-in starts before the catalog is filled and
        /// before the strings are loaded.
        /// </summary>
        static PluginTests()
        {
            Game.StartPlugin();
            Game.FillCatalog();
            Game.LoadStrings();
        }

        /// <summary>
        /// Read afresh on each use, so a test sees the array the controller holds at that moment.
        /// </summary>
        private static SkinDef[] Skins => Game.Model.GetComponent<ModelSkinController>().skins;

        private static string Logged(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                // Restoring in finally keeps a throwing action from leaving the console redirected
                // for later tests.
                Console.SetOut(console);
            }
            return log.ToString();
        }

        private static Transform Find(GameObject gameObject, string name)
        {
            return gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(transform => transform.name == name);
        }

        [Fact]
        public void StartGivesTheBundledMaterialsTheGameShader()
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            // Distinct merges the material shared by meshEnforcer and meshEnforcerPauldron, so
            // four renderers give three materials.
            Material[] materials = Skins[1].rendererInfos.Select(info => info.defaultMaterial).Distinct().ToArray();

            Assert.Equal(new[] { "MatEnforcer", "MatCookieShield", "MatEnforcerGun" }, materials.Select(material => material.name));
            // Same checks identity: each material must hold the very shader instance from
            // Addressables.
            Assert.All(materials, material => Assert.Same(shader, material.shader));
        }

        [Fact]
        public void TheSkinIsAddedWhenTheBodyCatalogIsReady()
        {
            SkinDef[] skins = Skins;
            SkinDef skin = skins[1];

            // The default skin plus the plug-in's one.
            Assert.Equal(2, skins.Length);
            Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(Game.Body)]);
            Assert.Equal(("DuchessInfo", "TALMERIO_SKIN_DUCHESSINFO_NAME", "DuchessInfoIcon"), (skin.name, skin.nameToken, skin.icon.name));
            Assert.Same(Game.Model, skin.rootObject);
            Assert.Same(skins[0], Assert.Single(skin.baseSkins));
            Assert.Equal("Duchess", skin.unlockableDef.cachedName);
            Assert.Equal(new[] { "meshEnforcer MatEnforcer", "meshEnforcerPauldron MatEnforcer", "meshEnforcerShield MatCookieShield", "meshEnforcerGun MatEnforcerGun" },
                skin.rendererInfos.Select(info => $"{info.renderer.name} {info.defaultMaterial.name}"));
            // The shield gets CookieShield, and the other three also get new meshes, since the
            // defaults are named with a "Default" suffix.
            Assert.Equal(new[] { "meshEnforcer meshEnforcer", "meshEnforcerPauldron meshEnforcerPauldron", "meshEnforcerShield CookieShield", "meshEnforcerGun meshEnforcerGun" },
                skin.meshReplacements.Select(replacement => $"{replacement.renderer.name} {replacement.mesh.name}"));
            Assert.Empty(skin.gameObjectActivations);
            Assert.Empty(skin.minionSkinReplacements);
            Assert.Empty(skin.projectileGhostReplacements);
            // The plug-in's skin shows that Awake never reached the game's handler, while a
            // SkinDef from CreateInstance shows the flag does get set when it does.
            Assert.False(skin.awakeRan);
            Assert.True(ScriptableObject.CreateInstance<SkinDef>().awakeRan);
        }

        [Theory]
        [InlineData("no body", "because \"EnforcerBody\" doesn't exist")]
        [InlineData("no model locator", "doesn't have \"ModelLocator\" component")]
        [InlineData("no skin controller", "doesn't have \"ModelSkinController\" component")]
        [InlineData("no skin", "Field causing issue: Base Skins")]
        [InlineData("no gun renderer", "Field causing issue: Renderer Infos")]
        public void ASkinThatCannotBeBuiltIsLoggedAndTheSkinsStayAsTheyWere(string fault, string expected)
        {
            GameObject body = Game.BuildEnforcerBody();
            GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            ModelSkinController skinController = model.GetComponent<ModelSkinController>();
            // Each case breaks one thing the build needs. "no body" leaves only a CommandoBody in
            // the catalog, "no skin controller" swaps in a bare model, and "no gun renderer"
            // renames the gun renderer's object.
            switch (fault)
            {
                case "no body": body.name = "CommandoBody"; break;
                case "no model locator": body = new GameObject("EnforcerBody"); break;
                case "no skin controller": body.GetComponent<ModelLocator>().modelTransform = new GameObject("mdlEnforcer").transform; break;
                case "no skin": skinController.skins = Array.Empty<SkinDef>(); break;
                case "no gun renderer": Find(model, "meshEnforcerGun").name = "meshGun"; break;
            }
            // Captured after the fault, so the last assertion can check that the controller's
            // array reference was left untouched.
            SkinDef[] skins = skinController.skins;
            // Saved so that finally can put back the exact arrays, not ones recomputed by
            // SetBodyPrefabs.
            SkinDef[][] catalogSkins = BodyCatalog.skins;
            string log;
            try
            {
                // This runs no queued callback, because the first MakeAvailable cleared them. That
                // is why BodyCatalogInit is invoked directly below.
                BodyCatalog.SetBodyPrefabs(new[] { body });
                MethodInfo bodyCatalogInit = typeof(GrandDuchessEnforcerPlugin).GetMethod("BodyCatalogInit", BindingFlags.NonPublic | BindingFlags.Static);
                log = Logged(() => bodyCatalogInit.Invoke(null, null));
            }
            finally
            {
                BodyCatalog.SetBodyPrefabs(new[] { Game.Body });
                BodyCatalog.skins = catalogSkins;
            }

            Assert.Contains("[Warning:Grand Duchess Enforcer] Failed to add \"DuchessInfo\" skin", log);
            Assert.Contains(expected, log);
            // A failed build must not replace the controller's array.
            Assert.Same(skins, skinController.skins);
        }

        [Fact]
        public void TheNameTokenKeepsThePluginsValueAfterTheStringsAreLoaded()
        {
            // The plug-in's string wins even though LoadStrings wrote "Loaded name" for this token
            // after the plug-in had started.
            Assert.Equal("Grand Duchess", Game.Language.GetLocalizedStringByToken(Game.NameToken));
            Assert.Equal("Default", Game.Language.GetLocalizedStringByToken("ENFORCER_SKIN_DEFAULT_NAME"));
        }

        [Fact]
        public void ApplyingTheSkinHangsOneCopyOfTheWingsUnderChestUntilAnotherSkinIsApplied()
        {
            GameObject model = Game.Model;
            Transform chest = Find(model, "Chest");

            Skins[1].Apply(model);
            // The second apply destroys the first copy before adding its own, which leaves one
            // child under Chest.
            Skins[1].Apply(model);
            Transform wings = chest.GetChild(0);
            DynamicBone bone = wings.gameObject.GetComponent<DynamicBone>();
            // The bundle's material is "MatEnforcer", capitalised, which tells it apart from the
            // default "matEnforcer".
            Assert.Equal("MatEnforcer", Find(model, "meshEnforcer").gameObject.GetComponent<Renderer>().sharedMaterial.name);
            Assert.Equal((1, "WingsPrefab(Clone)"), (chest.childCount, wings.name));
            Assert.Equal(("WingBase", wings), (bone.root.name, bone.root.parent));
            // The gravity scale is the component's starting vector, left in place by a null
            // setting.
            Assert.Equal((0.297f, 0.1f, 0.207f, new Vector3(1f, 1f, 1f)), (bone.stiffness, bone.damping, bone.displacement, bone.gravityScale));

            Skins[0].Apply(model);
            Assert.Equal("matEnforcer", Find(model, "meshEnforcer").gameObject.GetComponent<Renderer>().sharedMaterial.name);
            // The default skin is not registered, yet applying it still strips the wings.
            Assert.Equal(0, chest.childCount);
        }

        [Fact]
        public void AModelWithoutTheAttachPointLogsAWarningAndGetsNoWings()
        {
            // A separate model, so renaming Chest leaves Game.Model's attach point intact for the
            // other tests.
            GameObject model = Game.BuildEnforcerBody().GetComponent<ModelLocator>().modelTransform.gameObject;
            Find(model, "Chest").name = "Spine";

            string log = Logged(() => Skins[1].Apply(model));

            Assert.Contains("[Warning:Grand Duchess Enforcer] No attach point \"Chest\"", log);
            // The warning replaces the attachment: no DynamicBone exists anywhere under the model.
            Assert.Empty(model.GetComponentsInChildren<DynamicBone>(true));
        }
    }
}
