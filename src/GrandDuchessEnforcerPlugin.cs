/*
 * Adds a custom skin named "DuchessInfo" to the body "EnforcerBody" as a BepInEx plugin for the
 * game. On Start it loads an embedded asset bundle, puts the game's HGStandard shader on three
 * bundled materials and hooks Language.LoadStrings to register the skin's display-name token. It
 * then waits for the body catalog. Once the catalog is ready, it builds a SkinDef from bundled
 * meshes and materials, appends it to the model's skin controller and the catalog, and raises an
 * event. That event hands the skin to a DynamicSkinManager, which, through a hook on SkinDef.Apply
 * set up earlier, attaches a wings prefab with dynamic bone physics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using RuneFoxMods.DynamicSkins;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GrandDuchessEnforcer
{
    /// <summary>
    /// The first argument is the GUID BepInEx uses to identify the plugin, so it must stay unique
    /// and unchanged between releases.
    /// </summary>
    [BepInPlugin("com.TalmeRio.GrandDuchessEnforcer", "Grand Duchess Enforcer", "1.0.0")]
    public class GrandDuchessEnforcerPlugin : BaseUnityPlugin
    {
        // ReSharper disable once MemberCanBePrivate.Global
        internal static GrandDuchessEnforcerPlugin Instance { get; private set; }
        /// <summary>
        /// Stays null until Start assigns Instance, so the static methods that log through it must
        /// only run after Start has begun.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;
        
        /// <summary>
        /// Set once in Start and read by ReplaceShaders, the wings Modification and the skin
        /// builder, all of which run after that assignment.
        /// </summary>
        private static AssetBundle assetBundle;
        
        /// <summary>
        /// The order below matters. Instance must be set before BeforeStart, because the extension
        /// reads Instance.Logger there. The bundle must be loaded before ReplaceShaders and
        /// AfterStart, because both take assets from it.
        /// </summary>
        private void Start()
        {
            Instance = this;
            
            BeforeStart();
            
            // Load the AssetBundle from the embedded resource
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GrandDuchessEnforcer.talmeriograndduchessenforcer"))
            {
                // The resource name is the default namespace plus the embedded file name, so
                // renaming the bundle file or the namespace breaks this lookup.
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            
            // Runs BodyCatalogInit when BodyCatalog has been initialized
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            
            // LanguageLoadStrings runs in place of LoadStrings and receives the original as a
            // delegate, which it must call itself.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"),
                (Action<Action<Language>, Language>) LanguageLoadStrings);
            
            // Runs after the bundle has loaded, because it pulls the materials out of assetBundle.
            ReplaceShaders();
            
            AfterStart();
        }
        
        /// <summary>
        /// Subscribes the extension's handler to the static delegate and then invokes the whole
        /// chain; Start runs once, so the handler runs once.
        /// </summary>
        private void BeforeStart()
        {
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate?.Invoke();
        }
        
        private void AfterStart()
        {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            AfterStartDelegate?.Invoke();
        }
        
        /// <summary>
        /// Static, because it is reached from BodyCatalogInit, which the catalog availability
        /// callback invokes without an instance.
        /// </summary>
        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate?.Invoke();
        }
        
        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate?.Invoke();
        }

        /// <summary>
        /// Parameterless callback type used by the four lifecycle delegates below, each of which
        /// starts empty and is filled by the matching method above.
        /// </summary>
        public delegate void VoidDelegate();

        private static VoidDelegate BeforeStartDelegate;
        private static VoidDelegate AfterStartDelegate;

        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;
        
        /// <summary>
        /// The asset paths listed here are the same three paths the skin's renderer infos load, so
        /// the skin's materials render with the game's standard shader.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Resources 1/MatEnforcer.mat", "Assets/Resources 1/MatCookieShield.mat", "Assets/Resources 1/MatEnforcerGun.mat");
        }
        
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the Addressables load finishes, so the shader is
            // ready before any material is touched.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            
            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                // If a path does not exist in the bundle, LoadAsset yields no material and this
                // assignment throws, which stops Start.
                material.shader = shader;
                
                materialsWithRoRShader.Add(material);
            }
        }
        
        /// <summary>
        /// orig runs first so the game's own strings are loaded before the skin token is set.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("TALMERIO_SKIN_DUCHESSINFO_NAME", "Grand Duchess"); // Note: >30 Characters can BREAK the UI! Like really badly.
        }
        
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        
        // I hope this fixes needing to have your game crash to see changes
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }
        
        // ReSharper disable once InconsistentNaming
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        /// <summary>
        /// Shared by the extension and by the SkinDef.Apply hook; its logger is filled in
        /// BeforeStart.
        /// </summary>
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();
        
        /// <summary>
        /// Mirrors the plugin's lifecycle points (before/after Start, before/after catalog init),
        /// and each method runs once when the plugin invokes its delegate.
        /// </summary>
        public class DynamicSkinExtension
        {
            /// <summary>
            /// Created in InitializeModifications and then filled in by InitializeDynamicBones, so
            /// those two must run in that order.
            /// </summary>
            private Modification DuchessInfoWingsPrefabModification;

            
            internal void BeforeStart()
            {
                _DynamicSkinManager.InstanceLogger = Instance.Logger;
                // From here on, every SkinDef.Apply call passes through the manager's
                // SkinDefApply. It is hooked during Start so the hook is in place before any skin
                // is applied.
                new Hook(typeof(SkinDef).GetMethod("Apply"), (Action<Action<SkinDef, GameObject>, SkinDef, GameObject>) _DynamicSkinManager.SkinDefApply).Apply();
            }
            
            
            internal void AfterStart()
            {
                // Modification must exist before dynamic bones are set on it, and both must be
                // complete before it is registered with the manager.
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }
            
            
            internal void BeforeBodyCatalogInit()
            {
                // This must happen before the skin is built, because
                // EnforcerBodyDuchessInfoSkinAdded raises the event without a null check and would
                // throw if nothing were subscribed.
                EnforcerBodyDuchessInfoSkinAddedEvent += onSkinAdded;
            }
            
            
            internal void AfterBodyCatalogInit()
            {
            }
            
            
            private void InitializeModifications()
            {
                // The body name and name token must match the values used in
                // AddEnforcerBodyDuchessInfoSkin, or the modification will not find the skin.
                DuchessInfoWingsPrefabModification = new Modification(
                    "WingsPrefab.prefab", // Name of prefab
                    "Chest", // Name of attach point (For a list of attach points, use the Test section of DynamicSkins)
                    "EnforcerBody", // Name of body
                    "TALMERIO_SKIN_DUCHESSINFO_NAME", // Name token of skin
                    -1, // Variant to add the modification to
                    false, // Whether to override existing modifications on that attach point
                    assetBundle
                );
            }

                
            private void InitializeDynamicBones()
            {
                // The bone chain starts at "WingBase" inside the wings prefab loaded for the
                // modification above.
                DuchessInfoWingsPrefabModification.dynamicBoneData = new DynamicBoneData(
                    "WingBase", // Name of bone the bone will start from
                    0.297f,  // 0 to 2, how stiff the bone chain is. 
                    null,         // null or (0 to 1) bounce
                    0.1f,         // 0 to 1, damping between each bone
                    null,         // friction ignored
                    0.207f,       // 0 to Infinity, how strong the displacement is, higher is stronger overall bones
                    null,         // multiplied by displacement, distance of bone down the chain
                    0f,         // multiplied by displacement, effect of sinking into the model (depends on mass/type), negative numbers turn to positive numbers
                    null,         // multiplied by displacement, only vertical sink into model
                    0f,          // multiplied by displacement, only horizontal sink into model
                    null, // If null (or not set) gravity affecting the bone will be 1 1 1
                    0f,       // The amount of force applied from velocity, consider negative to reverse the effect
                    new Vector3(0f, 0f, 0f), // The world point the bone will be 'pulled' towards
                    new Vector3(0f, 0f, 0f), // Same as above, but only the end of the bone
                    new Vector3(0f, 0f, 0f), // Same as above, but only the horizontal part
                    new List<DynamicBoneColliderData>(), // List containing the data for each dynamic bone collider affecting this bone
                    new List<string>(), // List of bones that should be frozen up the chain
                    DynamicBone.FreezeAxis.None // The axis the bone should be frozen along to
                );
            }
            
            
            private void AddModificationsToList()
            {
                // Keyed by the same name token assigned to skin.nameToken and set in
                // LanguageLoadStrings, so all three strings must stay identical.
                _DynamicSkinManager.AddModification("TALMERIO_SKIN_DUCHESSINFO_NAME", -1, DuchessInfoWingsPrefabModification);
            }
            
            
            /// <summary>
            /// Receives the finished SkinDef after it has been added to the catalog and passes it
            /// to the manager.
            /// </summary>
            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }
        }
        
        /// <summary>
        /// Subscribes the extension first, then builds the skin while SkinDef.Awake is detoured to
        /// Nothing. Nothing never calls orig, so Awake does not run on the freshly created SkinDef.
        /// The detour is removed right after, so later SkinDefs run Awake normally.
        /// </summary>
        private static void BodyCatalogInit() // This gets run when the body catalog is ready
        {
            BeforeBodyCatalogInit();

            // Awake is non-public, so it needs NonPublic | Instance binding flags to be found by
            // reflection.
            var method = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            
            HookEndpointManager.Add(method, (Action<Action<SkinDef> , SkinDef>) Nothing);
            AddEnforcerBodyDuchessInfoSkin();
            HookEndpointManager.Remove(method, (Action<Action<SkinDef> , SkinDef>) Nothing);
            
            AfterBodyCatalogInit();
        }
        
        private static event EventHandler<SkinAddedArgs> EnforcerBodyDuchessInfoSkinAddedEvent;
        private static void EnforcerBodyDuchessInfoSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            // The plugin instance is the sender; the args carry both the skin and the body prefab
            // it was added to.
            EnforcerBodyDuchessInfoSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Immutable payload: both properties are set only in the constructor.
        /// </summary>
        public class SkinAddedArgs : EventArgs
        {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get;  }

            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                skinDef = newSkinDef;
                bodyPrefab = newGameObject;
            }
        }
        
        /// <summary>
        /// Validates the body, model locator and skin controller with early returns and warnings.
        /// It then fills each SkinDef field inside TryCatchThrow, so a failure is reported with the
        /// label of the field that broke.
        /// </summary>
        private static void AddEnforcerBodyDuchessInfoSkin()
        {
            // Uses the DynamicSkins plugin

            string bodyName = "EnforcerBody";
            string skinName = "DuchessInfo";

            try
            {
                // Get all the info we need in a convenient and safe way
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                // Unity's bool conversion treats both a missing and a destroyed object as false.
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }
            
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }
            
                // A null modelTransform throws here, and the general catch below logs it.
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }

                // true includes inactive children, so renderers on disabled parts can still be
                // matched by name.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                
                // CreateInstance runs while the Awake detour is active, so Awake is skipped for
                // this instance.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon",
                    () => skin.icon = assetBundle.LoadAsset<Sprite>(
                        "Assets\\SkinMods\\GrandDuchessEnforcer\\Icons\\DuchessInfoIcon.png")
                );
                
                skin.name = skinName;
                skin.nameToken = "TALMERIO_SKIN_DUCHESSINFO_NAME";
                
                skin.rootObject = model;

                // Uses the controller's first existing skin as base. With an empty skins array
                // this throws, and the error is reported under "Base Skins".
                TryCatchThrow("Base Skins",
                    () => skin.baseSkins = new[] { skinController.skins[0] }
                );
                
                #nullable enable
                TryCatchThrow("Unlockable Name",
                    () =>
                    {
                        // FirstOrDefault leaves unlockableDef null, without error, when no
                        // unlockable has the cached name "Duchess".
                        skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Duchess");
                    }
                );
                
                TryCatchThrow("Game Object Activations",
                    () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>()
                );
                
                // Each renderer is matched by exact name with First, which throws
                // InvalidOperationException if a name is absent. That error surfaces as a
                // "Renderer Infos" FieldException.
                TryCatchThrow("Renderer Infos",
                    () => skin.rendererInfos = new []
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources 1/MatEnforcer.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "meshEnforcer")
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources 1/MatEnforcer.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "meshEnforcerPauldron")
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources 1/MatCookieShield.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "meshEnforcerShield")
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources 1/MatEnforcerGun.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "meshEnforcerGun")
                        },
                    }
                );
                
                #nullable disable
                
                // Each bundled mesh replaces the mesh on the renderer with the same name used in
                // the renderer infos above.
                TryCatchThrow("Mesh Replacements",
                    () => skin.meshReplacements = new[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\GrandDuchessEnforcer\\Meshes\\meshEnforcer.mesh"),
                            renderer = renderers.First(r => r.name == "meshEnforcer")
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\GrandDuchessEnforcer\\Meshes\\meshEnforcerPauldron.mesh"),
                            renderer = renderers.First(r => r.name == "meshEnforcerPauldron")
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\GrandDuchessEnforcer\\Meshes\\CookieShield.mesh"),
                            renderer = renderers.First(r => r.name == "meshEnforcerShield")
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\GrandDuchessEnforcer\\Meshes\\meshEnforcerGun.mesh"),
                            renderer = renderers.First(r => r.name == "meshEnforcerGun")
                        }
                    }
                );

                TryCatchThrow("Minion Skin Replacements",
                    () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>()
                );

                TryCatchThrow("Projectile Ghost Replacements",
                    () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>()
                );

                #region SkinAddingAndLogging
            
                // Grows the array by one and writes the new skin into the last slot. For example,
                // 3 skins become length 4, and the skin goes at index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Array.Resize allocates a new array, so the catalog entry for this body must be
                // pointed at it, or the catalog would still hold the old list without the new
                // skin.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                // Raised only after the skin is in both the controller and the catalog, so
                // subscribers see it fully registered.
                EnforcerBodyDuchessInfoSkinAdded(skin, bodyPrefab);
                #endregion
            }
            catch (FieldException e)
            {
                // The message names the field label passed to TryCatchThrow, and the inner
                // exception carries the original error.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }
        
        /// <summary>
        /// Private wrapper whose message is a field label; it exists so the catch above can tell
        /// field failures from other errors.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }
        
        /// <summary>
        /// Rethrows any exception from the action as a FieldException labelled with message; a null
        /// action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try { action?.Invoke(); }
            catch (Exception e) { throw new FieldException(message, e); }
        }
    }
}
