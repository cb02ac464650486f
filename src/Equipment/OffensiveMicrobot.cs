/*
 * Equipment that arms its user to strike back at the next attacker with a bouncing lightning orb.
 * Setup builds a stackable timed buff and the orb's visual effects, then hooks server-side damage.
 * Activate only grants that buff; Retaliate does the work when a buffed body takes damage,
 * spending one stack and launching an orb worth nine times the damage taken, at the attacker or
 * else the nearest enemy. The display rules attach a holder whose nested controller spawns an
 * orbiting microbot around the body, and the orb starts from that microbot's position when it can
 * be found. Both the buff and the spinner prefab are static, so the nested controller can read
 * them, and CreateSpinnerPrefab must run before any display controller's Start.
 */
using R2API;
using Rewired.ComponentControls.Effects;
using RoR2;
using RoR2.Orbs;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using static RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Loader;

namespace GroovyEquipment.Equipment
{
    /// <summary>
    /// Equipment built on GroovyEquipmentBase. It overrides the text, visuals, cooldown, Setup,
    /// Activate and display rules, and adds its own server damage hook.
    /// </summary>
    class OffensiveMicrobot : GroovyEquipmentBase
    {
        // Details -------------------------------------------
        EquipmentIndex _equipmentIndex => EquipmentDef.equipmentIndex;

        // Constants -------------------------------------------

        const float BuffDuration = 12f; // Duration of equipment buff
        /// <summary>
        /// For example, a hit that deals 20 damage to the buffed body launches an orb whose
        /// damageValue is 20 × 9 = 180.
        /// </summary>
        const float DamageMultiplier = 9f; // Damage multiplication of lightning orb compared to attack that triggered it
        /// <summary>
        /// Assigned to the orb's bouncesRemaining.
        /// </summary>
        const int MaxBounces = 25; // Maximum number of orb bounces
        /// <summary>
        /// Used for both the fallback sphere search radius and the orb's bounce range, so the two
        /// always match.
        /// </summary>
        const float TargetRange = 60f; // Maximum range of orb bounces

        // Language -------------------------------------------

        internal override string Name => "Offensive Microbot";
        protected override string LangToken => "OFFENSIVEMICROBOT";
        protected override string PickupText => "Retaliate against the next attack with a deadly particle beam.";
        /// <summary>
        /// The constants are interpolated, so the text reads 12 seconds, 9x and 25 targets and
        /// follows any change to them.
        /// </summary>
        protected override string DescriptionText => $"Fire a powerful <style=cIsDamage>particle beam</style> at the next attacker within {BuffDuration} seconds. The beam deals <style=cIsDamage>{DamageMultiplier}x</style> the damage of the initial attack and arcs between up to <style=cIsDamage>{MaxBounces}</style> targets.";
        protected override string LoreText => $"<style=cMono>//--Research Lab Gamma : UES Faraday--//\n" +
                                              $"//--13/4/2053 14:46--//\n" +
                                              $"//--Experiment ID: 279A44E6--//</style>\n" +
                                              $"\n" +
                                              $"> RESULT CODE 9: Unscheduled Termination of Experiment\n" +
                                              $"\n" +
                                              $"> Output Log:\n" +
                                              $"> Exernal Temperature: 44 Celsius\n" +
                                              $"> Internal Temperature: 117 Celsius\n" +
                                              $"> Pressure: 1,236 Kilo-Pascal\n" +
                                              $"> Stored Power: 5,267 Amp-Hour\n" +
                                              $"> Elapsed Time: 3,244 Seconds\n" +
                                              $"\n" +
                                              $"<style=cMono>//--FILE APPENDED -- 13/4/2053 14:45--//\n" +
                                              $"//--BEGIN AUDIO TRANSCRIPTION--//</style>\n" +
                                              $"\n" +
                                              $"\"I can't believe the guys at manufacturing got this thing so small! you'd think the printers wouldn't be able to deal with such small tolerances for the inertia locks, let alone the-\"\n" +
                                              $"[Doors opening]\n" +
                                              $"\"Ah, Grace! You brought... do you need a hand with those? I cant even see you over the boxes\"\n" +
                                              $"\"Nah I got i- woah!\"\n" +
                                              $"[Loud crash]\n" +
                                              $"[High-pitched whine]\n" +
                                              $"\"OH GOD GET DOWN\"\n" +
                                              $"[UNKNOWN_SOUND]\n" +
                                              $"[UNKNOWN_SOUND]\n" +
                                              $"[UNKNOWN_SOUND]\n" +
                                              $"[Sizzling]\n" +
                                              $"\n" +
                                              $"<style=cMono>//--END AUDIO TRANSCRIPTION--//</style>";

        // Visuals -------------------------------------------

        protected override GameObject PickupModel { get; } = Assets.LoadModel("Assets/Models/OffensiveMicrobotS/PickupOffensiveMicrobot.prefab", false);
        /// <summary>
        /// Both this icon and the pickup model are loaded by property initializers, which run while
        /// the equipment object is constructed.
        /// </summary>
        protected override Sprite Icon { get; } = Assets.LoadBundleAsset<Sprite>("Assets/Icons/texIconPickupOffensiveMicrobot.png");

        // Gameplay -------------------------------------------

        protected override float Cooldown => 45f;

        // Buff
        static BuffDef _microbotBuff;

        // Effects
        GameObject _orbEffect;

        // Display
        static GameObject _spinnerPrefab;

        /// <summary>
        /// Creates assets and registers hooks.
        /// </summary>
        protected override void Setup()
        {
            // Create buff
            _microbotBuff = ScriptableObject.CreateInstance<BuffDef>();
            _microbotBuff.name = "bdOffensiveMicrobot";
            _microbotBuff.buffColor = new Color(1f, 1f, 0.5f);
            _microbotBuff.iconSprite = Assets.LoadBundleAsset<Sprite>("Assets/Icons/texBuffOffensiveMicrobot.png");
            // Stackable, so each activation adds another stack and each retaliation removes only
            // one, giving one retaliation per stack.
            _microbotBuff.canStack = true;
            _microbotBuff.isDebuff = false;
            // Registered through R2API so the game knows this buff; otherwise the later HasBuff
            // and AddTimedBuff calls would have no registered definition behind them.
            ContentAddition.AddBuffDef(_microbotBuff);

            // Create effects
            CreateEffects();

            // Register hooks
            GlobalEventManager.onServerDamageDealt += Retaliate;
        }

        #region Effects

        /// <summary>
        /// Creates all of the special effects that are used by this equipment.
        /// </summary>
        private void CreateEffects()
        {
            // Create start effect
            GameObject startEffect = PrefabAPI.InstantiateClone(Assets.Load<GameObject>(LoaderGroundSlam_prefab), "OffensiveMicrobotOrbStartEffect", false);
            // The clone is created without network registration, and its sound is swapped for a
            // drone zap.
            startEffect.GetComponent<EffectComponent>().soundName = "Play_captain_drone_zap";

            // Destroy unnecessary renderers
            List<GameObject> destroyRenderers = new List<GameObject>();
            // The renderer indices are collected first and destroyed after the loop, so every
            // lookup runs against the untouched clone. A missing renderer is skipped.
            foreach (int index in new[] { 5, 6, 8 })
            {
                Renderer renderer = Assets.GetRenderer(startEffect, index);
                if (renderer) destroyRenderers.Add(renderer.gameObject);
            }
            // DestroyImmediate is used because the clone is a prefab and not a live scene object,
            // so the removal takes effect at once.
            destroyRenderers.ForEach(UnityEngine.Object.DestroyImmediate);

            // Effects must be registered before the effect system can spawn them, and the orb
            // effect below refers to this one.
            ContentAddition.AddEffect(startEffect);

            // Create end effect
            GameObject endEffect = PrefabAPI.InstantiateClone(Assets.Load<GameObject>(OmniImpactVFXLoaderLightning_prefab), "OffensiveMicrobotOrbEndEffect", false);
            endEffect.GetComponent<EffectComponent>().soundName = "Play_commando_M2";
            // Impact effect shown where the orb lands, with a commando sound.
            ContentAddition.AddEffect(endEffect);

            // Create orb effect
            _orbEffect = PrefabAPI.InstantiateClone(Assets.Load<GameObject>(LoaderLightningOrbEffect_prefab), "OffensiveMicrobotOrbEffect", false);
            // Sound played by the travelling orb itself.
            _orbEffect.GetComponent<EffectComponent>().soundName = "Play_captain_m2_tazer_shoot";
            OrbEffect orbEffect = _orbEffect.GetComponent<OrbEffect>();
            // Links the two effects built above so they play at the start and end of each orb's
            // flight; the start effect is scaled by 4.
            orbEffect.startEffect = startEffect;
            orbEffect.startEffectScale = 4f;
            orbEffect.endEffect = endEffect;

            // Color the orb effect yellow
            LineRenderer arcRenderer = _orbEffect.GetComponentInChildren<LineRenderer>(true);
            // Guarded because the child LineRenderer may be missing. In that case the arc simply
            // keeps its original color and width.
            if (arcRenderer)
            {
                arcRenderer.startColor = Color.yellow;
                arcRenderer.endColor = Color.yellow;
                arcRenderer.startWidth = 1f;
                arcRenderer.endWidth = 1f;
            }

            // Copy material from start effect
            Renderer groundSlamRenderer = Assets.GetRenderer(Assets.Load<GameObject>(LoaderGroundSlam_prefab), 1);
            // Renderer lookups here use the original ground slam asset, not the modified clone, so
            // the index is unaffected by the renderers destroyed earlier.
            Renderer endRenderer = Assets.GetRenderer(_orbEffect, 0);

            if (groundSlamRenderer && endRenderer)
            {
                // The orb's first renderer gets the tinted result of the ground slam material. If
                // either renderer is missing, the step is skipped.
                endRenderer.sharedMaterial = Assets.Tint(groundSlamRenderer.sharedMaterial, Color.yellow);
            }

            // Registered only after all changes, so spawned orbs use the modified prefab.
            ContentAddition.AddEffect(_orbEffect);
        }

        #endregion

        /// <summary>
        /// Applies buff when activated.
        /// </summary>
        internal override bool Activate(EquipmentSlot equipmentSlot)
        {
            // Apply buff
            if (!equipmentSlot.characterBody) return false;

            // Each activation lasts 12 seconds. With a 45 second cooldown, activations normally do
            // not overlap.
            equipmentSlot.characterBody.AddTimedBuff(_microbotBuff, BuffDuration);

            // Returns false when the slot has no body, so activation fails without applying
            // anything.
            return true;
        }

        /// <summary>
        /// Retaliates when the character is damaged.
        /// </summary>
        private void Retaliate(DamageReport damageReport)
        {
            // Retaliate is called for every damage event on the server. It bails out unless the
            // victim holds the buff, the hit dealt positive damage and it had a positive proc
            // coefficient. This means self-inflicted or zero-proc hits never consume a stack.
            CharacterBody victimBody = damageReport.victimBody;

            // Only run on server
            if (!NetworkServer.active || !victimBody || !victimBody.HasBuff(_microbotBuff)) return;

            // Only count if it dealt damage and has a proc coefficient
            if (damageReport.damageDealt <= 0f || damageReport.damageInfo.procCoefficient <= 0f) return;

            // Remove one buff stack
            victimBody.RemoveOldestTimedBuff(_microbotBuff);

            // Find target
            TeamIndex team = victimBody.teamComponent.teamIndex;
            // Stays null if neither the attacker check nor the search below finds anyone, which
            // ends the method before an orb is made.
            HurtBox target = null;

            // Try to fire at attacker first
            CharacterBody attackerBody = damageReport.attackerBody;

            // The attacker is used only if it exists, is not the victim itself, has a main hurt
            // box and is on another team. Environmental or self damage therefore falls through to
            // the search.
            if (attackerBody && attackerBody != victimBody && attackerBody.mainHurtBox && attackerBody.teamComponent.teamIndex != team)
            {
                target = attackerBody.mainHurtBox;
            }
            else // Find the nearest enemy
            {
                // The search is centred on where the hit landed, not on the victim, and reaches
                // out to TargetRange.
                SphereSearch search = new SphereSearch()
                {
                    origin = damageReport.damageInfo.position,
                    radius = TargetRange,
                    mask = LayerIndex.entityPrecise.mask,
                    queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
                };

                // Keeps only hurt boxes of enemy teams, sorts them nearest first, and collapses
                // multiple hurt boxes of one entity so each body appears once.
                HurtBox[] closestTargets = search.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(team)).OrderCandidatesByDistance().FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes();

                if (closestTargets.Length > 0)
                {
                    // Index 0 is the nearest enemy after sorting.
                    target = closestTargets[0];
                }
            }

            // No target :(
            if (!target) return;

            // Create orb
            GroovyLightningOrb lightningOrb = new GroovyLightningOrb()
            {
                duration = .1f,
                origin = FindMicrobotPosition(victimBody) ?? victimBody.corePosition,
                target = target,
                effectPrefab = _orbEffect,
                damageValue = damageReport.damageDealt * DamageMultiplier,
                attacker = victimBody.gameObject,
                teamIndex = team,
                isCrit = victimBody.RollCrit(),
                procCoefficient = 1f,
                damageColorIndex = DamageColorIndex.Item,
                bouncesRemaining = MaxBounces,
                range = TargetRange
            };

            // The buff stack has already been removed above, so one damage event yields at most
            // one orb per stack spent.
            OrbManager.instance.AddOrb(lightningOrb);
        }

        /// <summary>
        /// Returns the world position of the orbiting microbot mesh from the first display instance
        /// that has a controller with a found mesh. It returns null when the body has no model, no
        /// displays or no mesh, and the caller then falls back to corePosition.
        /// </summary>
        private Vector3? FindMicrobotPosition(CharacterBody body)
        {
            // The model transform may be absent, for example on bodies without a rendered model,
            // so each link is checked before GetComponent.
            CharacterModel characterModel = (body.modelLocator && body.modelLocator.modelTransform) ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;

            if (!characterModel) return null; // Can't find models :(

            foreach (GameObject instance in characterModel.GetEquipmentDisplayObjects(_equipmentIndex))
            {
                // Display instances can be destroyed or lack the controller, so both are checked.
                DisplayOffensiveMicrobotController microbot = instance ? instance.GetComponent<DisplayOffensiveMicrobotController>() : null;

                if (microbot && microbot.MicrobotMesh) return microbot.MicrobotMesh.position;
            }
            return null;
        }

        #region Display

        /// <summary>
        /// Returns the item display rules for this equipment.
        /// </summary>
        protected override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            // Load and prepare display prefab
            GameObject displayModelPrefab = Assets.PrepareDisplayModel(Assets.LoadBundleAsset<GameObject>("Assets/Models/OffensiveMicrobotS/DisplayOffensiveMicrobotHolder.prefab"));
            // Every display instance spawned from this prefab gets a controller that creates and
            // drives its own spinner.
            displayModelPrefab.AddComponent<DisplayOffensiveMicrobotController>();

            // Create spinner prefab
            CreateSpinnerPrefab();

            // Create item display rules
            ItemDisplayRuleDict itemDisplayRules = new ItemDisplayRuleDict();
            // Each entry maps a body model name to a rule that parents the holder to the named
            // child with a local position, Euler rotation and uniform scale.
            itemDisplayRules.Add("mdlCommandoDualies", new[] { ParentedRule(displayModelPrefab, "Chest", Vector3.zero, Vector3.zero, .1f) });
            itemDisplayRules.Add("mdlHuntress", new[] { ParentedRule(displayModelPrefab, "ThighL", new Vector3(0.01348f, 0.28293f, 0.16492f), new Vector3(351.4297f, 3.84624f, 168.8454f), .03f) });
            itemDisplayRules.Add("mdlToolbot", new[] { ParentedRule(displayModelPrefab, "HandR", new Vector3(0.21713f, 2.07651f, 0.31533f), new Vector3(350.1311f, 73.11926f, 87.21719f), .5f) });
            itemDisplayRules.Add("mdlEngi", new[] { ParentedRule(displayModelPrefab, "HandL", new Vector3(0.00226f, 0.34001f, -0.04921f), new Vector3(9.88647f, 184.2898f, 261.3252f), .07f) });
            itemDisplayRules.Add("mdlMage", new[] { ParentedRule(displayModelPrefab, "LowerArmR", new Vector3(0.1131f, 0.15844f, -0.01742f), new Vector3(351.7809f, 88.41628f, 84.74796f), .05f) });
            itemDisplayRules.Add("mdlMerc", new[] { ParentedRule(displayModelPrefab, "ThighL", new Vector3(0.02532f, 0.25882f, 0.16609f), new Vector3(356.4894f, 348.0898f, 158.6888f), .04f) });
            itemDisplayRules.Add("mdlTreebot", new[] { ParentedRule(displayModelPrefab, "FlowerBase", new Vector3(0.70496f, 0.89979f, -0.48762f), new Vector3(356.6534f, 122.7962f, 357.2982f), .1f) });
            itemDisplayRules.Add("mdlLoader", new[] { ParentedRule(displayModelPrefab, "Chest", new Vector3(-0.00397f, 0.1948f, 0.20689f), new Vector3(356.4328f, 16.65194f, 355.9486f), .05f) });
            itemDisplayRules.Add("mdlCroco", new[] { ParentedRule(displayModelPrefab, "Neck", new Vector3(1.85595f, 2.36447f, -2.03972f), new Vector3(331.5596f, 123.4068f, 348.1623f), .4f) });
            itemDisplayRules.Add("mdlCaptain", new[] { ParentedRule(displayModelPrefab, "ThighR", new Vector3(-0.10076f, 0.09968f, 0.12428f), new Vector3(3.88237f, 310.0208f, 177.4998f), .03f) });
            itemDisplayRules.Add("mdlBandit2", new[] { ParentedRule(displayModelPrefab, "Hat", new Vector3(0.00102f, 0.10506f, 0.134f), new Vector3(313.406f, 32.51733f, 337.5683f), .025f) });
            itemDisplayRules.Add("mdlScav", new[] { ParentedRule(displayModelPrefab, "Weapon", new Vector3(-4.14449f, -0.57608f, 0.01178f), new Vector3(12.3029f, 277.4858f, 271.6548f), .7f) });
            // Same offsets, rotation and scale as the entry above, parented to the drone's gun
            // barrel base.
            itemDisplayRules.Add("mdlEquipmentDrone", new[] { ParentedRule(displayModelPrefab, "GunBarrelBase", new Vector3(-4.14449f, -0.57608f, 0.01178f), new Vector3(12.3029f, 277.4858f, 271.6548f), .7f) });

            return itemDisplayRules;
        }

        /// <summary>
        /// Creates a spinner prefab to be instantiated for each display instance.
        /// </summary>
        private static void CreateSpinnerPrefab()
        {
            // The spinner is a non-networked clone of the bundle asset, so its changes do not
            // touch the original asset.
            _spinnerPrefab = PrefabAPI.InstantiateClone(Assets.LoadBundleAsset<GameObject>("Assets/Models/OffensiveMicrobotS/OffensiveMicrobotSpinner.prefab"), "OffensiveMicrobotSpinner", false);

            // The spinner rotates around world Y, so the child mesh placed 3 units out orbits the
            // body's centre.
            AddRotation(_spinnerPrefab);

            GameObject microbot = UnityEngine.Object.Instantiate(Assets.LoadModel("Assets/Models/OffensiveMicrobotS/DisplayOffensiveMicrobotMesh.prefab", true), _spinnerPrefab.transform);
            // This name must match the Find in the controller's Start; renaming either breaks orb
            // origin lookup.
            microbot.name = "DisplayOffensiveMicrobotMesh";
            // Offset 3 sideways sets the orbit radius and 1 up lifts it. Scale 0.2 shrinks the
            // mesh to match.
            microbot.transform.localPosition = new Vector3(3f, 1f, 0f);
            microbot.transform.localRotation = Util.QuaternionSafeLookRotation(Vector3.back + 0.2f * Vector3.up);
            microbot.transform.localScale = new Vector3(0.2f, 0.2f, 0.2f);

            // The mesh gets its own rotation as well, so it spins in place while orbiting.
            AddRotation(microbot);

            Light light = microbot.GetComponentInChildren<Light>(true);

            if (light)
            {
                // Brightened threefold when a light is present; otherwise the step is skipped.
                light.intensity *= 3f;
            }
        }

        /// <summary>
        /// Adds a rotate around axis component for the target game object
        /// </summary>
        private static void AddRotation(GameObject gameObject)
        {
            RotateAroundAxis rotation = gameObject.AddComponent<RotateAroundAxis>();

            // Rotates in world space around Y at 40 while slow and 100 while fast. It starts slow,
            // and the display controller switches speed while the buff is active.
            rotation.rotateAroundAxis = RotateAroundAxis.RotationAxis.Y;
            rotation.relativeTo = Space.World;
            rotation.fastRotationSpeed = 100f;
            rotation.slowRotationSpeed = 40f;
            rotation.speed = RotateAroundAxis.Speed.Slow;
        }

        /// <summary>
        /// Controller for each display instance.
        /// </summary>
        private class DisplayOffensiveMicrobotController : MonoBehaviour
        {
            /// <summary>
            /// Set in Start and read by FindMicrobotPosition. It stays null if the body or the
            /// named child is not found.
            /// </summary>
            internal Transform MicrobotMesh { get; private set; } // Used for targeting orbs

            private GameObject _spinner;
            private RotateAroundAxis[] _rotations;
            private CharacterBody _body;

            /// <summary>
            /// Finds the owning body through the parent CharacterModel. Without one, no spinner is
            /// created and Update does nothing.
            /// </summary>
            private void Start()
            {
                CharacterModel characterModel = GetComponentInParent<CharacterModel>();
                _body = characterModel ? characterModel.body : null;

                if (!_body) return;

                // The spinner is parented to the body, not to the display, so it orbits around the
                // body's position. That is also why OnDestroy must remove it explicitly.
                _spinner = UnityEngine.Object.Instantiate(_spinnerPrefab, _body.transform, false);
                _spinner.transform.localPosition = Vector3.zero;

                // Collects both rotation components, on the spinner and on the mesh, so Update can
                // switch them together.
                _rotations = _spinner.GetComponentsInChildren<RotateAroundAxis>();

                MicrobotMesh = _spinner.transform.Find("DisplayOffensiveMicrobotMesh");
            }

            private void Update()
            {
                // Skips bodies where Start found nothing.
                if (!_body || _rotations == null) return;

                // Change rotation speed on buff
                RotateAroundAxis.Speed speed = _body.HasBuff(_microbotBuff) ? RotateAroundAxis.Speed.Fast : RotateAroundAxis.Speed.Slow;

                foreach (RotateAroundAxis rotation in _rotations)
                {
                    // Only writes when the speed differs, which avoids reassigning every frame.
                    if (rotation.speed != speed) rotation.speed = speed;
                }
            }

            private void OnDestroy()
            {
                if (_spinner)
                {
                    // Removes the body-parented spinner when the display goes away, for example
                    // when the equipment is swapped. Otherwise it would keep orbiting.
                    UnityEngine.Object.Destroy(_spinner);
                }
            }
        }

        #endregion
    }
}
