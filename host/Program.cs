// Host example: does the loader's part (adds the plug-in and calls its Start) and the game's part (the
// EnforcerBody prefab, the body catalog, the language and applying skins) on the stand-ins in stubs/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GrandDuchessEnforcer;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Host
{
    /// <summary>
    /// Sets up the game's side for Program and the tests. FillCatalog assigns Body and LoadStrings
    /// assigns Language, so Model and any read of Language throw a NullReferenceException until
    /// those two have run.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// The token of the plug-in's skin name. LoadStrings gives it "Loaded name" from the
        /// language's files, and the tests expect the plug-in's own string to be what is read after
        /// that.
        /// </summary>
        public const string NameToken = "TALMERIO_SKIN_DUCHESSINFO_NAME";

        public static GameObject Body { get; private set; }
        public static Language Language { get; private set; }

        public static GameObject Model => Body.GetComponent<ModelLocator>().modelTransform.gameObject;

        // The EnforcerBody prefab as the game has it: a model with one default skin, four renderers and a Chest bone.
        public static GameObject BuildEnforcerBody()
        {
            var body = new GameObject("EnforcerBody");
            GameObject model = Child("mdlEnforcer", body);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            Child("Chest", Child("Armature", model));

            // This one material is shared by all four renderers. Its shader comes from the
            // Addressables table under the only key that table holds.
            var material = new Material { name = "matEnforcer", shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion() };
            SkinnedMeshRenderer[] renderers = new[] { "meshEnforcer", "meshEnforcerPauldron", "meshEnforcerShield", "meshEnforcerGun" }.Select(name =>
            {
                SkinnedMeshRenderer renderer = Child(name, model).AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMaterial = material;
                // Each renderer gets its own default mesh named after it, e.g.
                // "meshEnforcerDefault", so the printout can tell a default mesh from a
                // replacement.
                renderer.sharedMesh = new Mesh { name = name + "Default" };
                return renderer;
            }).ToArray();

            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinEnforcerDefault";
            skin.nameToken = "ENFORCER_SKIN_DEFAULT_NAME";
            skin.rootObject = model;
            // The default skin records each renderer's current material and mesh, so applying it
            // later puts those same objects back.
            skin.rendererInfos = renderers.Select(renderer => new CharacterModel.RendererInfo { defaultMaterial = material, renderer = renderer }).ToArray();
            skin.meshReplacements = renderers.Select(renderer => new SkinDef.MeshReplacement { mesh = renderer.sharedMesh, renderer = renderer }).ToArray();
            // The array holds only this default skin. Main checks that the catalog entry and the
            // controller end up sharing one array object.
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return body;
        }

        private static GameObject Child(string name, GameObject parent)
        {
            var child = new GameObject(name);
            // Setting parent also adds the child to the parent's child list, which GetChild,
            // childCount and the name searches walk.
            child.transform.parent = parent.transform;
            return child;
        }

        // The loader adds the plug-in to its manager object; Unity then calls the plug-in's Start.
        public static void StartPlugin()
        {
            // Start is non-public, so it is found and called through reflection. Main and the
            // tests do this before FillCatalog and LoadStrings.
            GrandDuchessEnforcerPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<GrandDuchessEnforcerPlugin>();
            typeof(GrandDuchessEnforcerPlugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }

        public static void FillCatalog()
        {
            Body = BuildEnforcerBody();
            // The test expects the skin's unlockableDef to be this entry, matched by its
            // cachedName "Duchess".
            ContentManager.unlockableDefs = new[] { new UnlockableDef { cachedName = "Duchess" } };
            // Works out each body's skins from its ModelSkinController, then makes the catalog
            // available, which runs the callbacks queued through CallWhenAvailable.
            BodyCatalog.SetBodyPrefabs(new[] { Body });
        }

        public static void LoadStrings()
        {
            Language = new Language(new Dictionary<string, string> { ["ENFORCER_SKIN_DEFAULT_NAME"] = "Default", [NameToken] = "Loaded name" });
            // Copies the files' strings into the table, over any value already set for the same
            // token.
            Language.LoadStrings();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            Game.StartPlugin();
            Game.FillCatalog();
            Game.LoadStrings();

            SkinDef[] skins = Game.Model.GetComponent<ModelSkinController>().skins;
            // Takes the skin added after the default; with this catalog that is skins[1].
            SkinDef duchess = skins.Last();
            Console.WriteLine("EnforcerBody skins: " + string.Join(", ", skins.Select(skin => $"{skin.name} ({skin.nameToken})")));
            // FindBodyIndex gives the prefab's position, 0 here. The == compares array references,
            // so True means the catalog and the controller hold the same array.
            Console.WriteLine($"BodyCatalog holds the grown array: {BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(Game.Body)] == skins}");
            // unlockableDef may be null, which prints as an empty name.
            Console.WriteLine($"{duchess.name}: icon {duchess.icon.name}, base skin {duchess.baseSkins[0].name}, unlockable {duchess.unlockableDef?.cachedName}");
            // A token missing from the table comes back unchanged.
            Console.WriteLine($"{Game.NameToken} = \"{Game.Language.GetLocalizedStringByToken(Game.NameToken)}\"");
            // Applies the duchess skin first, then the default, so the second printout shows the
            // default materials and meshes restored and what is left under Chest.
            Apply(duchess);
            Apply(skins[0]);
        }

        private static void Apply(SkinDef skin)
        {
            skin.Apply(Game.Model);
            Console.WriteLine($"After applying {skin.name}:");
            foreach (SkinnedMeshRenderer renderer in Game.Model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Console.WriteLine($"  {renderer.name}: material {renderer.sharedMaterial.name} (shader {renderer.sharedMaterial.shader.name}), mesh {renderer.sharedMesh.name}");
            }

            // Searches every descendant by exact name. First throws if nothing is named Chest, but
            // BuildEnforcerBody always creates it.
            Transform chest = Game.Model.GetComponentsInChildren<Transform>(true).First(transform => transform.name == "Chest");
            Console.WriteLine($"  under Chest: {chest.childCount} object(s)");
            for (int i = 0; i < chest.childCount; i++)
            {
                DynamicBone bone = chest.GetChild(i).gameObject.GetComponent<DynamicBone>();
                // Lists each public DynamicBone field through reflection except root and
                // frozenBones, which are printed as a name and a count.
                Console.WriteLine($"  {chest.GetChild(i).name} with DynamicBone rooted at {bone.root.name}: "
                    + string.Join(", ", typeof(DynamicBone).GetFields().Where(field => field.Name != "root" && field.Name != "frozenBones").Select(field => $"{field.Name} {field.GetValue(bone)}"))
                    + $", frozenBones {bone.frozenBones.Count}");
            }
        }
    }
}
