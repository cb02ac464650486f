/*
 * Stand-in for the game's own code (RoR2 and its Orbs, Projectile and Navigation parts, EntityStates and
 * KinematicCharacterController): not the game. Bodies, health, timed buffs, damage over time, searches, equipment
 * slots, displays, effects, projectiles, orbs, entity states, ground nodes, camera and music, done plainly.
 * Items and their procs, physics (line of sight counts as clear) and the game's own equipment are not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }
    public enum DamageColorIndex { Default, Item }
    public enum HullClassification { Human }
    public enum EquipmentIndex { None = -1 }
    public enum ItemDisplayRuleType { ParentedPrefab }
    [Flags] public enum DamageType : uint { Generic = 0, IgniteOnHit = 1 << 7 }
    [Flags] public enum DamageTypeExtended : uint { Generic = 0, Electrical = 1 << 10 }
    public enum DamageSource : byte { NoneSpecified, Equipment }

    public static class ColorCatalog
    {
        public enum ColorIndex { None, Equipment, LunarItem, BossItem }
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }
    }

    public struct ProcChainMask { }

    public struct TeamMask
    {
        public byte a;
        public static TeamMask all => new() { a = (1 << (int)TeamIndex.Count) - 1 };
        public static TeamMask allButNeutral => GetEnemyTeams(TeamIndex.Neutral);

        public void RemoveTeam(TeamIndex teamIndex) => a &= (byte)~(1 << (int)teamIndex);
        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && (a & (1 << (int)teamIndex)) != 0;

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            var mask = all;
            mask.RemoveTeam(TeamIndex.Neutral);
            mask.RemoveTeam(teamIndex);
            return mask;
        }

        public static TeamMask GetUnprotectedTeams(TeamIndex teamIndex)
        {
            var mask = all;
            mask.RemoveTeam(teamIndex);
            return mask;
        }
    }

    public struct LayerIndex
    {
        public int intVal;
        public int mask => 1 << intVal;
        public static readonly LayerIndex defaultLayer = new() { intVal = 0 };
        public static readonly LayerIndex entityPrecise = new() { intVal = 11 };
        public static readonly LayerIndex fakeActor = new() { intVal = 22 };
    }

    public class EquipmentDef : ScriptableObject
    {
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public GameObject pickupModelPrefab;
        public Sprite pickupIconSprite;
        public bool appearsInSinglePlayer, appearsInMultiPlayer, canDrop, enigmaCompatible, canBeRandomlyTriggered, isLunar, isBoss;
        public float cooldown;
        public ColorCatalog.ColorIndex colorIndex;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public Sprite iconSprite;
        public bool canStack, isDebuff;
    }

    public static class Language
    {
        public static string GetString(string token) => LanguageAPI.strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => (T)Addressables.Load(typeof(T), path);
    }

    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos, localAngles, localScale;
    }

    public class ItemDisplay : MonoBehaviour
    {
        public CharacterModel.RendererInfo[] rendererInfos;
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public int hurtBoxesDeactivatorCounter;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }

    public class RigidbodyMotor : MonoBehaviour { }

    public class CharacterBody : NetworkBehaviour
    {
        public float damage, crit, bestFitRadius = 1f;
        public Vector3 aimDirection = Vector3.forward;
        public HullClassification hullClassification;
        private readonly List<(BuffDef buff, float timeLeft)> _timedBuffs = [];

        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public HurtBox mainHurtBox => GetComponentInChildren<HurtBox>();
        /// <summary>
        /// corePosition and footPosition are both the transform's position here; in the game the
        /// foot sits below the core.
        /// </summary>
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position;
        public BuffDef[] activeBuffs => _timedBuffs.Select(b => b.buff).ToArray();

        public bool RollCrit() => Util.CheckRoll(crit);
        /// <summary>
        /// canStack is not read here: every call adds another entry, so a non-stacking buff applied
        /// twice shows twice in activeBuffs. The game keeps a single stack of such a buff and
        /// refreshes its timer instead.
        /// </summary>
        public void AddTimedBuff(BuffDef buffDef, float duration) => _timedBuffs.Add((buffDef, duration));
        public bool HasBuff(BuffDef buffDef) => _timedBuffs.Any(b => b.buff == buffDef);

        public void RemoveOldestTimedBuff(BuffDef buffDef)
        {
            var index = _timedBuffs.FindIndex(b => b.buff == buffDef);
            if (index >= 0) _timedBuffs.RemoveAt(index);
        }

        private void FixedUpdate()
        {
            for (var i = _timedBuffs.Count - 1; i >= 0; i--)
            {
                var (buff, timeLeft) = _timedBuffs[i];
                if (timeLeft - Time.fixedDeltaTime <= 1e-4f) _timedBuffs.RemoveAt(i);
                else _timedBuffs[i] = (buff, timeLeft - Time.fixedDeltaTime);
            }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, fullHealth;
        public CharacterBody body => GetComponent<CharacterBody>();

        /// <summary>Lowers health (doubled on a crit) and raises onServerDamageDealt, as the server does.</summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            var damage = damageInfo.crit ? damageInfo.damage * 2f : damageInfo.damage;
            // There is no armor, shield or death here: health just goes down, even below zero. The
            // game reduces damage by armor and kills the body when its health runs out.
            health -= damage;
            GlobalEventManager.onServerDamageDealt?.Invoke(new DamageReport(damageInfo, this, damage));
        }
    }

    public class DamageInfo
    {
        public float damage, procCoefficient = 1f;
        public GameObject attacker, inflictor;
        public Vector3 force, position;
        public bool crit;
        public ProcChainMask procChainMask;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public HurtBox inflictedHurtbox;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.damageDealt = damageDealt;
            victimBody = victim.body;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new();
        public static Action<DamageReport> onServerDamageDealt;

        /// <summary>Items and their procs are not rebuilt, so nothing reacts to a hit.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;

        internal TeamIndex teamIndex =>
            healthComponent.TryGetComponent(out TeamComponent team) ? team.teamIndex : TeamIndex.None;

        /// <summary>The hurtboxes of the scene that are not switched off by their group.</summary>
        internal static IEnumerable<HurtBox> Live() => GameObject.scene.SelectMany(go => go.GetComponents<HurtBox>())
            .Where(h => h.gameObject.activeInHierarchy && h.healthComponent
                && h.GetComponentInParent<HurtBoxGroup>() is not { hurtBoxesDeactivatorCounter: > 0 });

        internal static IEnumerable<HurtBox> OnePerBody(IEnumerable<HurtBox> hurtBoxes) =>
            hurtBoxes.GroupBy(h => h.healthComponent).Select(group => group.First());
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle }

        public Vector3 searchOrigin, searchDirection;
        public TeamMask teamMaskFilter = TeamMask.all;
        /// <summary>
        /// filterByLoS and viewer are never read here; the game drops targets that are out of sight
        /// or not visible to the viewer.
        /// </summary>
        public bool filterByLoS = true;
        public SortMode sortMode = SortMode.Distance;
        public float maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180f;
        public CharacterBody viewer;
        private List<HurtBox> _candidates = [];

        public void RefreshCandidates()
        {
            var found = HurtBox.OnePerBody(HurtBox.Live()).Where(h => teamMaskFilter.HasTeam(h.teamIndex)
                && Vector3.Distance(h.transform.position, searchOrigin) <= maxDistanceFilter
                && Vector3.Angle(searchDirection, h.transform.position - searchOrigin) <= maxAngleFilter);
            _candidates = (sortMode switch
            {
                SortMode.Distance => found.OrderBy(h => Vector3.Distance(h.transform.position, searchOrigin)),
                SortMode.Angle => found.OrderBy(h => Vector3.Angle(searchDirection, h.transform.position - searchOrigin)),
                _ => found
            }).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject) => _candidates.RemoveAll(h => h.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => _candidates;
    }

    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        /// <summary>
        /// mask and queryTriggerInteraction are not read here: every live hurtbox within radius of
        /// origin counts, measured to its transform. The game overlaps colliders on the masked
        /// layers instead.
        /// </summary>
        public int mask;
        public QueryTriggerInteraction queryTriggerInteraction;
        private List<HurtBox> _candidates = [];

        public SphereSearch RefreshCandidates()
        {
            _candidates = HurtBox.Live().Where(h => Vector3.Distance(h.transform.position, origin) <= radius).ToList();
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask teamMask)
        {
            _candidates.RemoveAll(h => !teamMask.HasTeam(h.teamIndex));
            return this;
        }

        public SphereSearch OrderCandidatesByDistance()
        {
            _candidates = _candidates.OrderBy(h => Vector3.Distance(h.transform.position, origin)).ToList();
            return this;
        }

        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities()
        {
            _candidates = HurtBox.OnePerBody(_candidates).ToList();
            return this;
        }

        public HurtBox[] GetHurtBoxes() => _candidates.ToArray();
    }

    public class Indicator
    {
        public GameObject visualizerPrefab;
        public bool active;
        public Transform targetTransform;
    }

    public class EquipmentSlot : NetworkBehaviour
    {
        public struct UserTargetInfo
        {
            public HurtBox hurtBox;
            public GameObject rootObject;
            public Transform transformToIndicateAt;

            public UserTargetInfo(HurtBox source)
            {
                hurtBox = source;
                rootObject = source ? source.healthComponent.gameObject : null;
                transformToIndicateAt = source ? source.transform : null;
            }
        }

        public EquipmentDef equipmentDef;
        public bool equipmentDisabled;
        public float cooldownTimer;
        public UserTargetInfo currentTarget;
        public UserTargetInfo? remoteClientTargetOverride;
        public readonly BullseyeSearch targetFinder = new();
        public readonly Indicator targetIndicator = new();

        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public EquipmentIndex equipmentIndex => equipmentDef ? equipmentDef.equipmentIndex : EquipmentIndex.None;

        public Ray GetAimRay() => new(characterBody.corePosition, characterBody.aimDirection);

        public void InvalidateCurrentTarget() => currentTarget = default;

        /// <summary>Uses the equipment unless it is cooling down; a use that succeeds starts its cooldown.</summary>
        public bool ExecuteIfReady()
        {
            if (!equipmentDef || cooldownTimer > 0f || !PerformEquipmentAction(equipmentDef)) return false;
            cooldownTimer = equipmentDef.cooldown;
            return true;
        }

        /// <summary>The game's own equipment is not rebuilt: without a hook, a use does nothing.</summary>
        public bool PerformEquipmentAction(EquipmentDef equipmentDef) =>
            global::On.RoR2.EquipmentSlot.Wrap((self, def) => false)(this, equipmentDef);

        public void UpdateTargets(EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget) =>
            global::On.RoR2.EquipmentSlot.Wrap(ClearTargets)(this, targetingEquipmentIndex, userShouldAnticipateTarget);

        /// <summary>The game's own targeting is not rebuilt: without a hook, nothing is targeted.</summary>
        private static void ClearTargets(EquipmentSlot self, EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget)
        {
            self.currentTarget = default;
            self.targetIndicator.active = false;
        }

        private void FixedUpdate()
        {
            cooldownTimer = Math.Max(0f, cooldownTimer - Time.fixedDeltaTime);
            UpdateTargets(equipmentIndex, true);
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
        }

        public CharacterBody body;
        public int invisibilityCount;
        private EquipmentIndex _shownEquipment = EquipmentIndex.None;
        private readonly List<GameObject> _equipmentDisplays = [];

        public List<GameObject> GetEquipmentDisplayObjects(EquipmentIndex equipmentIndex) =>
            equipmentIndex == _shownEquipment ? _equipmentDisplays : [];

        /// <summary>Shows the display rules ItemAPI got for this model's name while the body holds the equipment.</summary>
        private void Update()
        {
            var held = body && body.equipmentSlot ? body.equipmentSlot.equipmentIndex : EquipmentIndex.None;
            if (held == _shownEquipment) return;
            _equipmentDisplays.ForEach(Destroy);
            _equipmentDisplays.Clear();
            _shownEquipment = held;
            var equipment = ItemAPI.EquipmentDefinitions.FirstOrDefault(e => e.EquipmentDef.equipmentIndex == held);
            if (equipment == null || !equipment.ItemDisplayRules.TryGetValue(name, out var rules)) return;
            foreach (var rule in rules)
            {
                // childName is looked up only among the model's direct children, falling back to
                // the model itself when it is missing; the game finds the child through the
                // model's ChildLocator.
                var display = Instantiate(rule.followerPrefab, transform.Find(rule.childName) ?? transform, false);
                // localAngles is never applied here, so displays keep the prefab's rotation; the
                // game sets it as well.
                display.transform.localPosition = rule.localPos;
                display.transform.localScale = rule.localScale;
                _equipmentDisplays.Add(display);
            }
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        public HurtBox hurtBox;

        public void SetHurtBoxReference(HurtBox hurtBox) => this.hurtBox = hurtBox;
    }

    public class EffectComponent : MonoBehaviour
    {
        public string soundName;
        public bool applyScale;
    }

    public static class EffectManager
    {
        /// <summary>
        /// transmit is ignored here; the game sends the effect to clients when it is true on the
        /// server.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            var effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            if (effect.GetComponent<EffectComponent>() is { applyScale: true })
            {
                effect.transform.localScale = Vector3.one * effectData.scale;
            }
        }
    }

    public class LightIntensityCurve : MonoBehaviour
    {
        public float timeMax;
    }

    public class ObjectScaleCurve : MonoBehaviour
    {
        public float timeMax;
    }

    public class ObjectTransformCurve : MonoBehaviour
    {
        public AnimationCurve translationCurveX, translationCurveY, translationCurveZ;
        public float timeMax;
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public Navigation.NodeGraph groundNodes;
        private void Awake() => instance = this;
        private void OnDestroy() => instance = null;
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> Instances = [];
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = Instances.AsReadOnly();
        public GameObject target;

        private void Awake() => Instances.Add(this);
        private void OnDestroy() => Instances.Remove(this);

        /// <summary>Starts the aim ray at the camera that looks at target, and answers how far the camera is from it.</summary>
        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
        {
            var rig = Instances.FirstOrDefault(camera => camera.target == target);
            extraRaycastDistance = rig ? Vector3.Distance(rig.transform.position, originalAimRay.origin) : 0f;
            return rig ? new Ray(rig.transform.position, originalAimRay.direction) : originalAimRay;
        }
    }

    public class RtpcSetter
    {
        public float value;
    }

    public class MusicController : MonoBehaviour
    {
        public GameObject target;
        public readonly RtpcSetter rtpcPlayerHealthValue = new();

        private void Update()
        {
            target = CameraRigController.readOnlyInstancesList.Select(camera => camera.target).FirstOrDefault();
            global::On.RoR2.MusicController.Wrap(RecalculateHealth)(this, target);
        }

        /// <summary>Sets the player-health value from the player's health fraction, 0 to 100.</summary>
        private static void RecalculateHealth(MusicController self, GameObject playerObject)
        {
            if (playerObject && playerObject.TryGetComponent(out HealthComponent health))
            {
                self.rtpcPlayerHealthValue.value = 100f * health.health / health.fullHealth;
            }
        }
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1 }

        public class DotDef
        {
            public float interval, damageCoefficient;
            public DamageColorIndex damageColorIndex;
            public BuffDef associatedBuff;
        }

        internal static readonly List<DotDef> dotDefs = [];
        private readonly List<(DotDef def, GameObject attacker, float damage, float untilTick, float timeLeft)> _dots = [];

        /// <summary>Puts the DoT on the victim, which holds its buff while it lasts.</summary>
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 0f, float damageMultiplier = 1f)
        {
            var dotDef = dotDefs[(int)dotIndex];
            var damage = attackerObject.GetComponent<CharacterBody>().damage * dotDef.damageCoefficient * damageMultiplier;
            var controller = victimObject.GetComponent<DotController>() ?? victimObject.AddComponent<DotController>();
            controller._dots.Add((dotDef, attackerObject, damage, dotDef.interval, duration));
            if (dotDef.associatedBuff) victimObject.GetComponent<CharacterBody>().AddTimedBuff(dotDef.associatedBuff, duration);
        }

        private void FixedUpdate()
        {
            for (var i = _dots.Count - 1; i >= 0; i--)
            {
                var dot = _dots[i];
                dot.untilTick -= Time.fixedDeltaTime;
                dot.timeLeft -= Time.fixedDeltaTime;
                if (dot.untilTick <= 1e-4f)
                {
                    dot.untilTick += dot.def.interval;
                    GetComponent<HealthComponent>().TakeDamage(new DamageInfo
                    {
                        damage = dot.damage,
                        attacker = dot.attacker,
                        position = transform.position,
                        procCoefficient = 0f,
                        damageColorIndex = dot.def.damageColorIndex
                    });
                }
                if (dot.timeLeft <= 1e-4f) _dots.RemoveAt(i);
                else _dots[i] = dot;
            }
        }
    }

    public class EntityStateMachine : NetworkBehaviour
    {
        public string customName;
        public Type mainStateType = typeof(Idle);
        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) =>
            gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(machine => machine.customName == customName);

        /// <summary>
        /// The switch happens at once here, with OnExit and OnEnter called inside this call; the
        /// game stores the next state and switches on the machine's next update.
        /// </summary>
        public void SetNextState(EntityState newNextState)
        {
            state?.OnExit();
            state = newNextState;
            state.outer = this;
            state.OnEnter();
        }

        public void SetNextStateToMain() => SetNextState((EntityState)Activator.CreateInstance(mainStateType));

        private void Start()
        {
            if (state == null) SetNextStateToMain();
        }

        /// <summary>Runs the state as the peer that owns this object, as that peer's game would.</summary>
        private void FixedUpdate()
        {
            var peer = NetworkIdentity.localPeer;
            NetworkIdentity.localPeer = TryGetComponent(out NetworkIdentity identity) ? identity.ownerPeer : 0;
            try
            {
                state?.FixedUpdate();
            }
            finally
            {
                NetworkIdentity.localPeer = peer;
            }
        }
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition) => TeleportGameObject(body.gameObject, targetFootPosition);
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition) => gameObject.transform.position = newPosition;
    }

    public static class Util
    {
        public static bool CheckRoll(float percentChance) => percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;

        /// <summary>Rotation is not rebuilt.</summary>
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => Quaternion.identity;

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) =>
            GameObject.scene.FirstOrDefault(go => go.id == networkInstanceId.Value);
    }
}

namespace RoR2.Orbs
{
    public class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        internal float age;
        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    /// <summary>Begins each added orb at once and runs its arrival once its duration has passed.</summary>
    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance;
        private readonly List<Orb> _orbs = [];

        private void Awake() => instance = this;
        private void OnDestroy() => instance = null;

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            _orbs.Add(orb);
        }

        private void FixedUpdate()
        {
            foreach (var orb in _orbs.ToArray())
            {
                orb.age += Time.fixedDeltaTime;
                if (orb.age < orb.duration - 1e-4f) continue;
                _orbs.Remove(orb);
                orb.OnArrival();
            }
        }
    }

    public class OrbEffect : MonoBehaviour
    {
        public GameObject startEffect, endEffect;
        public float startEffectScale;
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public bool crit;
        public float damage, force, speedOverride;
        public DamageColorIndex damageColorIndex;
    }

    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new();

        /// <summary>
        /// speedOverride and force are not read here, and nothing moves the projectile, so it stays
        /// where it was fired.
        /// </summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            var projectile = UnityEngine.Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            projectile.GetComponent<ProjectileController>().owner = fireProjectileInfo.owner;
            var projectileDamage = projectile.GetComponent<ProjectileDamage>();
            projectileDamage.damage = fireProjectileInfo.damage;
            projectileDamage.crit = fireProjectileInfo.crit;
            projectileDamage.damageColorIndex = fireProjectileInfo.damageColorIndex;
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public AssetReferenceT<GameObject> ghostPrefabAddress;
        public GameObject ghostPrefab, owner;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    /// <summary>Once its lifetime has passed, hits every body of another team than the owner's within blastRadius.</summary>
    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public float blastRadius, lifetime;
        public GameObject impactEffect;
        private float _age;

        private void FixedUpdate()
        {
            _age += Time.fixedDeltaTime;
            // With no collisions here, the projectile always waits out its lifetime; the game's
            // version also explodes on impact.
            if (_age < lifetime - 1e-4f) return;
            var controller = GetComponent<ProjectileController>();
            var projectileDamage = GetComponent<ProjectileDamage>();
            var team = controller.owner && controller.owner.TryGetComponent(out TeamComponent owner) ? owner.teamIndex : TeamIndex.None;
            foreach (var hurtBox in HurtBox.OnePerBody(HurtBox.Live()).Where(h => h.teamIndex != team
                         && Vector3.Distance(h.transform.position, transform.position) <= blastRadius).ToArray())
            {
                hurtBox.healthComponent.TakeDamage(new DamageInfo
                {
                    damage = projectileDamage.damage,
                    crit = projectileDamage.crit,
                    attacker = controller.owner,
                    inflictor = gameObject,
                    position = transform.position,
                    damageColorIndex = projectileDamage.damageColorIndex,
                    damageType = projectileDamage.damageType
                });
            }
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = transform.position, rotation = transform.rotation }, true);
            Destroy(gameObject);
        }
    }
}

namespace RoR2.Navigation
{
    public class NodeGraph : ScriptableObject
    {
        public record struct NodeIndex(int nodeIndex)
        {
            public static readonly NodeIndex invalid = new(-1);
        }

        public readonly List<Vector3> nodePositions = [];

        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            var closest = NodeIndex.invalid;
            for (var i = 0; i < nodePositions.Count; i++)
            {
                var distance = Vector3.Distance(nodePositions[i], position);
                if (distance <= maxDistance && (closest == NodeIndex.invalid || distance < Vector3.Distance(nodePositions[closest.nodeIndex], position)))
                {
                    closest = new NodeIndex(i);
                }
            }
            return closest;
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            var valid = nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodePositions.Count;
            position = valid ? nodePositions[nodeIndex.nodeIndex] : default;
            return valid;
        }
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Frozen }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => gameObject.GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => gameObject.GetComponent<CharacterMotor>();
        protected RigidbodyMotor rigidbodyMotor => gameObject.GetComponent<RigidbodyMotor>();
        protected bool isAuthority => NetworkIdentity.HasEffectiveAuthority(gameObject);

        protected Transform GetModelTransform() => gameObject.TryGetComponent(out ModelLocator locator) ? locator.modelTransform : null;

        public virtual void OnEnter() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void OnExit() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseState : EntityState { }

    public class Idle : EntityState { }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
        }

        public void RebuildCollidableLayers() { }
    }
}
