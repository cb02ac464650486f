/*
 * Stand-in for R2API, MMHOOK's On.* hooks, RoR2BepInExPack's asset paths and Rewired's RotateAroundAxis: not those
 * libraries. Registrations are kept where the stand-in game reads them back; hooks wrap the stand-in's methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public class CustomEquipment
    {
        public EquipmentDef EquipmentDef;
        public ItemDisplayRuleDict ItemDisplayRules;

        public CustomEquipment(EquipmentDef equipmentDef, ItemDisplayRuleDict itemDisplayRules)
        {
            EquipmentDef = equipmentDef;
            ItemDisplayRules = itemDisplayRules;
        }
    }

    /// <summary>Display rules by model name.</summary>
    public class ItemDisplayRuleDict : Dictionary<string, ItemDisplayRule[]>
    {
        public readonly ItemDisplayRule[] DefaultRules;
        public ItemDisplayRuleDict(params ItemDisplayRule[] defaultRules) { DefaultRules = defaultRules; }
    }

    public static class ItemAPI
    {
        public static readonly List<CustomEquipment> EquipmentDefinitions = [];

        /// <summary>Registers the equipment with its display rules and gives it its own index.</summary>
        public static bool Add(CustomEquipment item)
        {
            // The index is set at once from the list's count, so the first equipment gets 0; with
            // R2API the game's catalog assigns equipment indices later.
            item.EquipmentDef.equipmentIndex = (EquipmentIndex)EquipmentDefinitions.Count;
            EquipmentDefinitions.Add(item);
            return true;
        }
    }

    public static class LanguageAPI
    {
        internal static readonly Dictionary<string, string> strings = [];
        public static void Add(string key, string value) => strings[key] = value;
    }

    public static class PrefabAPI
    {
        /// <summary>
        /// registerNetwork is ignored here; R2API registers the clone as a network prefab when it
        /// is true.
        /// </summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork)
        {
            var clone = GameObject.Clone(g, null, true);
            clone.name = nameToSet;
            return clone;
        }
    }

    /// <summary>The game's catalogs are not rebuilt: the stand-in needs no list of added content.</summary>
    public static class ContentAddition
    {
        public static bool AddEffect(GameObject effect) => true;
        public static bool AddProjectile(GameObject projectile) => true;
        public static bool AddBuffDef(BuffDef buffDef) => true;
        public static void AddEntityState<T>(out bool wasAdded) => wasAdded = true;
    }

    public static class DotAPI
    {
        /// <summary>Gives each registered damage over time its own index.</summary>
        public static DotController.DotIndex RegisterDotDef(float interval, float damageCoefficient, DamageColorIndex colorIndex, BuffDef associatedBuff)
        {
            DotController.dotDefs.Add(new DotController.DotDef
            {
                interval = interval,
                damageCoefficient = damageCoefficient,
                damageColorIndex = colorIndex,
                associatedBuff = associatedBuff
            });
            // The first DoT registered here gets index 0, as there are no built-in DoTs; in the
            // game, custom DoTs come after the game's own.
            return (DotController.DotIndex)(DotController.dotDefs.Count - 1);
        }
    }
}

namespace R2API.Networking
{
    public enum NetworkDestination : byte { Clients = 1 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> messageTypes = [];
        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => messageTypes.Add(typeof(TMessage));
    }

    public static class NetMessageExtensions
    {
        /// <summary>
        /// Serializes the message and delivers it to every other peer, which reads it into a new message and runs
        /// OnReceived as that peer.
        /// </summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (!NetworkingAPI.messageTypes.Contains(message.GetType()))
                throw new InvalidOperationException($"{message.GetType().Name} is not registered with NetworkingAPI.");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var sender = NetworkIdentity.localPeer;
            var peers = GameObject.scene.SelectMany(go => go.GetComponents<NetworkIdentity>()).Select(identity => identity.ownerPeer)
                .Append(0).Distinct().Where(peer => peer != sender);
            try
            {
                foreach (var peer in peers.ToArray())
                {
                    NetworkIdentity.localPeer = peer;
                    var received = (INetMessage)Activator.CreateInstance(message.GetType());
                    received.Deserialize(new NetworkReader(writer.stream.ToArray()));
                    received.OnReceived();
                }
            }
            finally
            {
                NetworkIdentity.localPeer = sender;
            }
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface INetMessage
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
        void OnReceived();
    }
}

namespace On.RoR2
{
    /// <summary>Hooks on the stand-in's methods: the one added last runs first and is handed the rest as orig.</summary>
    public static class EquipmentSlot
    {
        public delegate bool orig_PerformEquipmentAction(global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);
        public delegate bool hook_PerformEquipmentAction(orig_PerformEquipmentAction orig, global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);
        public delegate void orig_UpdateTargets(global::RoR2.EquipmentSlot self, global::RoR2.EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget);
        public delegate void hook_UpdateTargets(orig_UpdateTargets orig, global::RoR2.EquipmentSlot self, global::RoR2.EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget);

        public static hook_PerformEquipmentAction PerformEquipmentAction;
        public static hook_UpdateTargets UpdateTargets;

        internal static orig_PerformEquipmentAction Wrap(orig_PerformEquipmentAction orig)
        {
            foreach (hook_PerformEquipmentAction hook in PerformEquipmentAction?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                var inner = orig;
                orig = (self, equipmentDef) => hook(inner, self, equipmentDef);
            }
            return orig;
        }

        internal static orig_UpdateTargets Wrap(orig_UpdateTargets orig)
        {
            foreach (hook_UpdateTargets hook in UpdateTargets?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                var inner = orig;
                orig = (self, index, anticipate) => hook(inner, self, index, anticipate);
            }
            return orig;
        }
    }

    public static class MusicController
    {
        public delegate void orig_RecalculateHealth(global::RoR2.MusicController self, GameObject playerObject);
        public delegate void hook_RecalculateHealth(orig_RecalculateHealth orig, global::RoR2.MusicController self, GameObject playerObject);

        public static hook_RecalculateHealth RecalculateHealth;

        internal static orig_RecalculateHealth Wrap(orig_RecalculateHealth orig)
        {
            foreach (hook_RecalculateHealth hook in RecalculateHealth?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                var inner = orig;
                orig = (self, playerObject) => hook(inner, self, playerObject);
            }
            return orig;
        }
    }
}

namespace RoR2BepInExPack
{
    /// <summary>Keys of the game assets the mod loads; the stand-in's Addressables builds them.</summary>
    public static class GameAssetPathsBetter
    {
        public static class RoR2_Base_Shaders
        {
            public const string HGStandard_shader = "RoR2/Base/Shaders/HGStandard.shader";
        }

        public static class RoR2_Base_RoboBallBoss
        {
            public const string RoboBallBossDelayKnockupEffect_prefab = "RoR2/Base/RoboBallBoss/RoboBallBossDelayKnockupEffect.prefab";
        }

        public static class RoR2_Base_Captain
        {
            public const string CaptainAirstrikeGhost1_prefab = "RoR2/Base/Captain/CaptainAirstrikeGhost1.prefab";
            public const string CaptainAirstrikeProjectile1_prefab = "RoR2/Base/Captain/CaptainAirstrikeProjectile1.prefab";
            public const string CaptainAirstrikeCrosshair_prefab = "RoR2/Base/Captain/CaptainAirstrikeCrosshair.prefab";
        }

        public static class RoR2_Base_Grandparent
        {
            public const string GrandParentSunSpawn_prefab = "RoR2/Base/Grandparent/GrandParentSunSpawn.prefab";
        }

        public static class RoR2_Base_Common_VFX
        {
            public const string ExplosionVFX_prefab = "RoR2/Base/Common/VFX/ExplosionVFX.prefab";
        }

        public static class RoR2_Base_Loader
        {
            public const string LoaderGroundSlam_prefab = "RoR2/Base/Loader/LoaderGroundSlam.prefab";
            public const string OmniImpactVFXLoaderLightning_prefab = "RoR2/Base/Loader/OmniImpactVFXLoaderLightning.prefab";
            public const string LoaderLightningOrbEffect_prefab = "RoR2/Base/Loader/LoaderLightningOrbEffect.prefab";
        }

        public static class RoR2_Base_moon
        {
            public const string MoonExitArenaOrbEffect_prefab = "RoR2/Base/moon/MoonExitArenaOrbEffect.prefab";
        }
    }
}

namespace Rewired.ComponentControls.Effects
{
    /// <summary>
    /// Nothing rotates here because the fields are only stored, while Rewired's component turns its
    /// transform every frame at the chosen speed.
    /// </summary>
    public class RotateAroundAxis : MonoBehaviour
    {
        public enum RotationAxis { X, Y, Z }
        public enum Speed { Stop, Slow, Fast }

        public RotationAxis rotateAroundAxis;
        public Space relativeTo;
        public float slowRotationSpeed, fastRotationSpeed;
        public Speed speed;
    }
}
