/*
 * Hangs extra prefabs from a skin's model when that skin is applied, and takes them off again when
 * any skin is next applied to the same model. SkinDefApply has the shape of a hook around
 * SkinDef.Apply: it calls orig, destroys whatever the last apply attached to that model, and then,
 * for a registered skin, instantiates each Modification filed under the skin's nameToken at its
 * named attach point. A Modification can also get a DynamicBone configured from its
 * DynamicBoneData. Skins must be registered with AddSkinDef and modifications with AddModification
 * before the apply they should affect, and InstanceLogger must be set before any warning is
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RuneFoxMods.DynamicSkins
{
    public class DynamicSkinManager
    {
        public ManualLogSource InstanceLogger;

        /// <summary>
        /// Only skins in this set receive modifications. Other skins still clear what an earlier
        /// apply attached.
        /// </summary>
        private readonly HashSet<SkinDef> skinDefs = new HashSet<SkinDef>();
        /// <summary>
        /// Keyed by token and variant, but SkinDefApply matches on nameToken alone. So for a skin
        /// with token X, entries under (X, 0) and (X, 1) are both attached.
        /// </summary>
        private readonly Dictionary<(string nameToken, int variant), List<Modification>> modifications = new Dictionary<(string nameToken, int variant), List<Modification>>();

        // What each model was given, so that the next skin applied to that model takes it off again.
        private readonly Dictionary<GameObject, List<(Transform attachPoint, GameObject instance)>> attached = new Dictionary<GameObject, List<(Transform attachPoint, GameObject instance)>>();

        public void AddSkinDef(SkinDef skinDef)
        {
            skinDefs.Add(skinDef);
        }

        public void AddModification(string nameToken, int variant, Modification modification)
        {
            // The first modification for a key creates its list. Later ones, including duplicates,
            // are appended, and each one is instantiated.
            if (!modifications.TryGetValue((nameToken, variant), out List<Modification> list))
            {
                modifications[(nameToken, variant)] = list = new List<Modification>();
            }
            list.Add(modification);
        }

        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // The game's Apply runs first, so its materials and meshes are in place whether or not
            // this skin has modifications.
            orig(self, modelObject);

            // Remove hands back the old list and drops the key in one step. This runs for every
            // skin, so applying an unregistered skin such as the default still strips the previous
            // attachments.
            if (attached.Remove(modelObject, out List<(Transform attachPoint, GameObject instance)> previous))
            {
                previous.ForEach(attachment => Object.Destroy(attachment.instance));
            }
            if (!skinDefs.Contains(self))
            {
                return;
            }

            // The list is stored before the loop, so a registered skin with no matching
            // modifications leaves an empty list, and the next apply destroys nothing.
            var attachments = attached[modelObject] = new List<(Transform attachPoint, GameObject instance)>();
            foreach (Modification modification in modifications.Where(pair => pair.Key.nameToken == self.nameToken).SelectMany(pair => pair.Value))
            {
                Transform attachPoint = FindByName(modelObject, modification.attachPoint);
                // Unity's bool test treats a missing Transform and a destroyed one alike.
                if (!attachPoint)
                {
                    InstanceLogger.LogWarning($"No attach point \"{modification.attachPoint}\" on \"{modelObject.name}\" for \"{modification.prefabName}\"");
                    continue;
                }
                // Only instances made earlier in this same apply can share the attach point,
                // because the previous apply's instances were already destroyed above.
                if (modification.overrideExisting)
                {
                    attachments.FindAll(attachment => attachment.attachPoint == attachPoint).ForEach(attachment => Object.Destroy(attachment.instance));
                    attachments.RemoveAll(attachment => attachment.attachPoint == attachPoint);
                }

                GameObject instance = Object.Instantiate(modification.assetBundle.LoadAsset<GameObject>(modification.prefabName), attachPoint);
                // A missing root bone destroys the new instance and leaves it out of the list, so
                // no half-configured copy stays on the model.
                if (modification.dynamicBoneData != null && !AddDynamicBone(instance, modification.dynamicBoneData))
                {
                    Object.Destroy(instance);
                    continue;
                }
                attachments.Add((attachPoint, instance));
            }
        }

        /// <summary>
        /// Returns false and adds no component when the root bone is not found; otherwise it adds
        /// one DynamicBone to the instance's own object.
        /// </summary>
        private bool AddDynamicBone(GameObject instance, DynamicBoneData data)
        {
            Transform root = FindByName(instance, data.rootBone);
            if (!root)
            {
                InstanceLogger.LogWarning($"No root bone \"{data.rootBone}\" in \"{instance.name}\"");
                return false;
            }

            DynamicBone bone = instance.AddComponent<DynamicBone>();
            bone.root = root;
            bone.stiffness = data.stiffness;
            // A null setting keeps the component's current value, while non-nullable settings are
            // always written. For example, a null gravityScale leaves whatever vector the
            // component started with.
            bone.bounce = data.bounce ?? bone.bounce;
            bone.damping = data.damping;
            bone.friction = data.friction ?? bone.friction;
            bone.displacement = data.displacement;
            bone.distanceFactor = data.distanceFactor ?? bone.distanceFactor;
            bone.sinkFactor = data.sinkFactor ?? bone.sinkFactor;
            bone.verticalSinkFactor = data.verticalSinkFactor ?? bone.verticalSinkFactor;
            bone.horizontalSinkFactor = data.horizontalSinkFactor ?? bone.horizontalSinkFactor;
            bone.gravityScale = data.gravityScale ?? bone.gravityScale;
            bone.velocityForce = data.velocityForce;
            bone.pullPoint = data.pullPoint;
            bone.endPullPoint = data.endPullPoint;
            bone.horizontalPullPoint = data.horizontalPullPoint;
            // Names with no matching Transform are dropped, so the list can be shorter than
            // data.frozenBones. A null frozenBones makes Select throw.
            bone.frozenBones = data.frozenBones.Select(name => FindByName(instance, name)).Where(transform => transform).ToList();
            bone.freezeAxis = data.freezeAxis;
            return true;
        }

        /// <summary>
        /// Looks at the object itself first, then its descendants depth-first, and returns the
        /// first Transform whose name matches exactly, or null.
        /// </summary>
        private static Transform FindByName(GameObject gameObject, string name)
        {
            return gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(transform => transform.name == name);
        }
    }

    public class Modification
    {
        public readonly string prefabName;
        public readonly string attachPoint;
        public readonly string bodyName;
        public readonly string nameToken;
        public readonly int variant;
        public readonly bool overrideExisting;
        public readonly AssetBundle assetBundle;
        /// <summary>
        /// The only field that can be set after construction; null means no DynamicBone is added.
        /// </summary>
        public DynamicBoneData dynamicBoneData;

        public Modification(string prefabName, string attachPoint, string bodyName, string nameToken, int variant, bool overrideExisting, AssetBundle assetBundle)
        {
            this.prefabName = prefabName;
            this.attachPoint = attachPoint;
            this.bodyName = bodyName;
            this.nameToken = nameToken;
            this.variant = variant;
            this.overrideExisting = overrideExisting;
            this.assetBundle = assetBundle;
        }
    }

    // A null setting leaves the DynamicBone's own default.
    public record DynamicBoneData(
        string rootBone,
        float stiffness,
        float? bounce,
        float damping,
        float? friction,
        float displacement,
        float? distanceFactor,
        float? sinkFactor,
        float? verticalSinkFactor,
        float? horizontalSinkFactor,
        Vector3? gravityScale,
        float velocityForce,
        Vector3 pullPoint,
        Vector3 endPullPoint,
        Vector3 horizontalPullPoint,
        List<DynamicBoneColliderData> colliders,
        List<string> frozenBones,
        DynamicBone.FreezeAxis freezeAxis);

    // The plug-in gives no colliders; none of its members is read.
    public class DynamicBoneColliderData
    {
    }
}
