/*
 * Builds and registers an equipment that calls down a delayed, burning area blast near its user.
 * Setup clones game prefabs once into an activation effect, an impact effect and a networked
 * projectile whose ghost shows a drone and an orange expanding sphere, then hooks the music
 * controller's health recalculation. Activate plays the activation effect, picks a ground node
 * near a random offset from the user, and fires the projectile, which explodes when its lifetime
 * runs out. The impact effect tags nearby camera targets with a tracker, and the music hook reads
 * that tracker to lower the music's health parameter until the tracker expires.
 */
using R2API;
using RoR2;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2BepInExPack;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace GroovyEquipment.Equipment
{
    class GroundZero : GroovyEquipmentBase
    {
        /// <summary>
        /// Multiplies the user's base damage in Activate, and appears as 2500% in the description
        /// (25 × 100).
        /// </summary>
        private const float DamageCoefficient = 25f;
        /// <summary>
        /// Shared size of the attack: the blast radius, the scale of the ghost's indicator, the
        /// range for the ground-node search and the distance for deafening.
        /// </summary>
        private const float Radius = 120f;
        private readonly static Color Orange = new Color(1f, 0.33f, 0f);
        /// <summary>
        /// Seconds from activation to detonation; also sets the timing of the ghost's curves, so
        /// the visuals end when the blast lands.
        /// </summary>
        private const float ArrivalDelay = 4f;
        /// <summary>
        /// Seconds a tracker lives, and the span over which it raises the music value from -100 to
        /// 100.
        /// </summary>
        private const float DeafenDuration = 5f;
        /// <summary>
        /// These three prefabs are built once in Setup and read in Activate, so Setup has to run
        /// before any activation.
        /// </summary>
        private GameObject _activationEffect;
        private GameObject _impactEffect;
        private GameObject _bombProjectile;

        internal override string Name => "Ground Zero";

        protected override string LangToken => "GROUNDZERO";

        protected override string PickupText => "Request an explosive payload that destroys most things in the vicinity.";

        protected override string DescriptionText => $"Request an <style=cIsDamage>explosive payload</style> from a <style=cIsDamage>high-altitude drone</style>. Lands after <style=cIsUtility>{ArrivalDelay}</style> seconds, dealing <style=cIsDamage>{DamageCoefficient * 100f}% damage</style> in a large area and burning enemies.";

        protected override string LoreText => "\"The next step in offensive technology . . . The TZ-980 is a terror of modern engineering. Three ze-light thrusters provide aerial support from as high as 15,000 meters with automated flight control. A modified mili-tech printer ingrained within the system offers near-infinite ammo recycling and repair. But the best part, the creators mention, is the 'Ground Zero' protocol. They've been quiet about the details, but it's not long before this menace will be publicly available.\n\nAnd what a menace it will be . . . This is not some specialized military machine. No, this is affordable technology. Price estimations fall as low as 12k credits. If the future of this product doesn't mortify you, then you've likely already purchased one!\"\n\n- Lunar Tech Tips Weekly, Collection 3";

        protected override float Cooldown => 140f;

        protected override GameObject PickupModel { get; } = Assets.LoadModel("Assets/Models/GroundZero/PickupGroundZero.prefab", false);

        protected override Sprite Icon { get; } = Assets.LoadBundleAsset<Sprite>("Assets/Icons/texIconPickupGroundZero.png");

        /// <summary>
        /// The impact effect is built before the projectile because CreateProjectile stores
        /// _impactEffect as the impact effect; in the reverse order it would store null.
        /// </summary>
        protected override void Setup()
        {
            CreateActivationEffect();
            CreateImpactEffect();
            CreateProjectile();
            On.RoR2.MusicController.RecalculateHealth += MuffleMusicWhileDeafened;
        }

        private void CreateActivationEffect()
        {
            // The last argument is false, so this is a local clone that is not registered for
            // networking; it is registered as an effect at the end of the method.
            _activationEffect = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>(GameAssetPathsBetter.RoR2_Base_RoboBallBoss.RoboBallBossDelayKnockupEffect_prefab),
                "GroundZeroActivationEffect",
                false);
            // Makes the knockup effect narrow and tall (0.2 wide, 0.6 high).
            _activationEffect.transform.localScale = new Vector3(0.2f, 0.6f, 0.2f);
            _activationEffect.GetComponent<EffectComponent>().soundName = "Play_item_use_gateway_vanish";

            var light = Assets.FindChild(_activationEffect, "Point light");
            if (light && light.TryGetComponent(out Light lightComponent))
            {
                lightComponent.color = Orange;
            }

            // Borrows the material of renderer 3 on the airstrike ghost and tints it orange; if
            // that renderer is missing, Tint receives null, and the loop below runs only when the
            // result is usable.
            var indicatorMat = Assets.GetRenderer(
                Assets.Load<GameObject>(GameAssetPathsBetter.RoR2_Base_Captain.CaptainAirstrikeGhost1_prefab),
                3);
            var orange = Assets.Tint(indicatorMat ? indicatorMat.sharedMaterial : null, Orange);
            if (orange)
            {
                // Passing true also reaches inactive children, so every renderer in the clone gets
                // the orange material.
                foreach (var renderer in _activationEffect.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.sharedMaterial = orange;
                }
            }

            // Don't need the ground debris.
            var debris = Assets.FindChild(_activationEffect, "3DDebris");
            if (debris)
            {
                // Removes the child from the clone before it is registered, so no spawned instance
                // carries it.
                UnityEngine.Object.DestroyImmediate(debris.gameObject);
            }

            ContentAddition.AddEffect(_activationEffect);
        }

        private void CreateImpactEffect()
        {
            _impactEffect = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>(GameAssetPathsBetter.RoR2_Base_Grandparent.GrandParentSunSpawn_prefab),
                "GroundZeroImpactEffect",
                false);
            _impactEffect.GetComponent<EffectComponent>().soundName = "Play_grandParent_attack3_sun_spawn";

            // The same 20× scale goes on both the root and the Particles child, so the particle
            // hierarchy grows to match.
            var scale = new Vector3(20f, 20f, 20f);
            _impactEffect.transform.localScale = scale;
            var particles = Assets.FindChild(_impactEffect, "Particles");
            if (particles)
            {
                particles.localScale = scale;
            }

            // Needs to cover the large area.
            var light = Assets.FindChild(_impactEffect, "Point Light");
            if (light)
            {
                if (light.TryGetComponent(out Light lightComponent))
                {
                    lightComponent.color = Color.white;
                    // A very bright white light, plus timeMax on the intensity curve below, gives
                    // a short, strong flash over the blast area.
                    lightComponent.intensity = 20000f;
                    lightComponent.colorTemperature = 20000f;
                }

                if (light.TryGetComponent(out LightIntensityCurve curve))
                {
                    curve.timeMax = 0.5f;
                }
            }

            // Need to swap some materials.
            var explosionVFX = Assets.Load<GameObject>(GameAssetPathsBetter.RoR2_Base_Common_VFX.ExplosionVFX_prefab);
            // Renderer 0 of the impact effect gets an orange-tinted copy of the explosion core,
            // and renderers 1 and 3 get the soft glow; SetMaterial skips any slot whose source is
            // missing.
            var coreMat = Assets.GetRenderer(explosionVFX, 0);
            var softGlowMat = Assets.GetRenderer(explosionVFX, 1);
            SetMaterial(_impactEffect, 0, Assets.Tint(coreMat ? coreMat.sharedMaterial : null, Orange));
            SetMaterial(_impactEffect, 1, softGlowMat ? softGlowMat.sharedMaterial : null);
            SetMaterial(_impactEffect, 3, softGlowMat ? softGlowMat.sharedMaterial : null);

            // These are not needed.
            var removals = new[] { "Particles/Goo, Drip", "Particles/Trails" };
            foreach (var path in removals)
            {
                var removal = Assets.FindChild(_impactEffect, path);
                if (removal)
                {
                    // These children are disabled rather than destroyed, so they stay in the
                    // prefab but never show.
                    removal.gameObject.SetActive(false);
                }
            }

            // This muffles the noise, since it's the closest VFX to the ground.
            _impactEffect.AddComponent<GroundZeroDeafenOnImpact>();

            // Registration lets EffectManager and the projectile spawn this prefab by reference.
            ContentAddition.AddEffect(_impactEffect);
        }

        private void CreateProjectile()
        {
            // Heavily modified the Captain's airstrike, as there are no free effects for this.
            // Modified the flying drone as well, to look less cute.
            var ghost = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>(GameAssetPathsBetter.RoR2_Base_Captain.CaptainAirstrikeGhost1_prefab),
                "GroundZeroBombGhost",
                false);
            // Tints renderers 1 to 3 of the cloned ghost; any index without a renderer is skipped.
            for (var r = 1; r <= 3; r++)
            {
                var renderer = Assets.GetRenderer(ghost, r);
                if (renderer)
                {
                    renderer.sharedMaterial = Assets.Tint(renderer.sharedMaterial, Orange);
                }
            }

            var rings = Assets.FindChild(ghost, "Expander/AreaIndicatorCenter/Rings");
            if (rings && rings.TryGetComponent(out ParticleSystemRenderer ringsParticle))
            {
                ringsParticle.sharedMaterial = Assets.Tint(ringsParticle.sharedMaterial, Orange);
            }

            var expander = Assets.FindChild(ghost, "Expander");
            if (expander)
            {
                // Sets the indicator's scale to Radius, the same value given to blastRadius below.
                expander.localScale = new Vector3(Radius, Radius, Radius);
            }

            var movingSphere = Assets.FindChild(ghost, "Expander/Sphere, Inner Expanding");
            if (movingSphere)
            {
                if (movingSphere.TryGetComponent(out MeshRenderer mesh))
                {
                    mesh.sharedMaterial = Assets.Tint(mesh.sharedMaterial, Orange);
                }

                if (movingSphere.TryGetComponent(out ObjectScaleCurve curve))
                {
                    // This is pretty big on the default setup, and we want to start descending
                    // by the time of impact.
                    curve.timeMax = ArrivalDelay;
                }
            }

            // The X and Z curves are empty and evaluate to 0, so the drone moves only along Y,
            // from -500 at the start of the curve to 0 at its end, over ArrivalDelay seconds.
            var drone = Assets.FindChild(ghost, "AirstrikeOrientation/FallingProjectile");
            if (drone)
            {
                if (drone.TryGetComponent(out ObjectTransformCurve tx))
                {
                    tx.translationCurveX = new AnimationCurve();
                    tx.translationCurveY = AnimationCurve.Linear(0f, -500f, 1f, 0f);
                    tx.translationCurveZ = new AnimationCurve();
                    tx.timeMax = ArrivalDelay;
                }

                var glow = drone.Find("Core/Soft Glow");
                if (glow)
                {
                    glow.gameObject.SetActive(false);
                }
            }

            // The last argument is true, so this clone is set up as a networked object, which the
            // projectile spawned by ProjectileManager needs.
            _bombProjectile = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>(GameAssetPathsBetter.RoR2_Base_Captain.CaptainAirstrikeProjectile1_prefab),
                "GroundZeroBombProjectile",
                true);
            var projCont = _bombProjectile.GetComponent<ProjectileController>();
            projCont.ghostPrefabAddress = new AssetReferenceT<GameObject>(""); // This does actually reset it.
            // The address is cleared first so the ghost comes from this direct reference to the
            // modified clone.
            projCont.ghostPrefab = ghost;
            var projDmg = _bombProjectile.GetComponent<ProjectileDamage>();
            // The bitwise OR keeps the damage flags the airstrike already has and adds ignite,
            // which gives the burning in the description.
            projDmg.damageType.damageType |= DamageType.IgniteOnHit;
            projDmg.damageType.damageSource = DamageSource.Equipment;
            var projImpact = _bombProjectile.GetComponent<ProjectileImpactExplosion>();
            projImpact.blastRadius = Radius;
            projImpact.impactEffect = _impactEffect;
            // The lifetime matches ArrivalDelay, so the explosion happens when the ghost's descent
            // and sphere curves finish.
            projImpact.lifetime = ArrivalDelay;

            ContentAddition.AddProjectile(_bombProjectile);
        }

        /// <summary>
        /// Does nothing when either the renderer or the material is missing, so a failed lookup
        /// leaves the prefab's own material in place.
        /// </summary>
        private static void SetMaterial(GameObject root, int rendererIndex, Material material)
        {
            var renderer = Assets.GetRenderer(root, rendererIndex);
            if (renderer && material)
            {
                renderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// The original runs first and sets the value; the hook can then only lower it, because Min
        /// keeps the smaller of the two. Example: one second after impact the tracker gives
        /// Lerp(-100, 100, 0.2) = -60, so an original value of 80 becomes -60.
        /// </summary>
        private static void MuffleMusicWhileDeafened(On.RoR2.MusicController.orig_RecalculateHealth orig, MusicController self, GameObject playerObject)
        {
            orig(self, playerObject);
            if (self.target && self.target.TryGetComponent(out GroundZeroDeafenedTracker tracker))
            {
                // Lower values of this parameter mute the music more.
                self.rtpcPlayerHealthValue.value = Mathf.Min(tracker.MusicHealthValue, self.rtpcPlayerHealthValue.value);
            }
        }

        /// <summary>
        /// Returns false without doing anything when the slot has no character body.
        /// </summary>
        internal override bool Activate(EquipmentSlot equipmentSlot)
        {
            var body = equipmentSlot.characterBody;
            if (!body) return false;

            var origin = body.transform.position;
            EffectManager.SpawnEffect(_activationEffect, new EffectData
            {
                origin = origin,
                rotation = body.transform.rotation,
            }, true);

            // Pick a random spot that's snapped to a ground node and slightly away from initial activation spot.
            var wander = new Vector3(
                UnityEngine.Random.onUnitSphere.x * 40f,
                0f,
                UnityEngine.Random.onUnitSphere.z * 40f);
            // Each of the x and z factors comes from its own onUnitSphere sample, so each lies in
            // [-1, 1] and the offset is at most 40 along each horizontal axis.
            var spawnLocation = origin + wander;
            // With no SceneInfo or no ground graph, the unsnapped offset position is used.
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (graph)
            {
                // Searches within Radius for a node usable by the Human hull; if none is found,
                // spawnLocation keeps the random offset.
                var closest = graph.FindClosestNode(spawnLocation, HullClassification.Human, Radius);
                if (closest != NodeGraph.NodeIndex.invalid)
                {
                    graph.GetNodePosition(closest, out spawnLocation);
                }
            }

            // Spawn hitbox.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo()
            {
                projectilePrefab = _bombProjectile,
                crit = body.RollCrit(),
                damage = body.damage * DamageCoefficient,
                damageColorIndex = DamageColorIndex.Item,
                force = 0f,
                owner = body.gameObject,
                position = spawnLocation,
                rotation = Util.QuaternionSafeLookRotation(Vector3.up),
                speedOverride = 0f,
            });

            // The projectile is fired with speed 0, so it stays at spawnLocation until its
            // lifetime ends.
            return true;
        }

        /// <summary>
        /// Maps each body model name to one rule that places the display model on the named child,
        /// with a local position, rotation and uniform scale.
        /// </summary>
        protected override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            var display = Assets.PrepareDisplayModel(PickupModel);
            // Starts from an empty rule set; bodies not named below get no display.
            var rules = new ItemDisplayRuleDict(Array.Empty<ItemDisplayRule>());

            rules.Add("mdlCommandoDualies", new[]
            {
                ParentedRule(display, "Pelvis", new Vector3(0.15451f, 0.03344f, -0.13724f), new Vector3(25.72593f, 134.079f, 187.9464f), 0.03f),
            });
            rules.Add("mdlHuntress", new[]
            {
                ParentedRule(display, "ThighL", new Vector3(0.01348f, 0.28293f, 0.16492f), new Vector3(351.4297f, 3.84624f, 168.8454f), 0.03f),
            });
            rules.Add("mdlToolbot", new[]
            {
                ParentedRule(display, "HandR", new Vector3(0.21713f, 2.07651f, 0.31533f), new Vector3(350.1311f, 73.11926f, 87.21719f), 0.5f),
            });
            rules.Add("mdlEngi", new[]
            {
                ParentedRule(display, "HandL", new Vector3(0.00226f, 0.34001f, -0.04921f), new Vector3(9.88647f, 184.2898f, 261.3252f), 0.07f),
            });
            rules.Add("mdlMage", new[]
            {
                ParentedRule(display, "LowerArmR", new Vector3(0.1131f, 0.15844f, -0.01742f), new Vector3(351.7809f, 88.41628f, 84.74796f), 0.05f),
            });
            rules.Add("mdlMerc", new[]
            {
                ParentedRule(display, "ThighL", new Vector3(0.02532f, 0.25882f, 0.16609f), new Vector3(356.4894f, 348.0898f, 158.6888f), 0.04f),
            });
            rules.Add("mdlTreebot", new[]
            {
                ParentedRule(display, "FlowerBase", new Vector3(0.70496f, 0.89979f, -0.48762f), new Vector3(356.6534f, 122.7962f, 357.2982f), 0.1f),
            });
            rules.Add("mdlLoader", new[]
            {
                ParentedRule(display, "Chest", new Vector3(-0.00397f, 0.1948f, 0.20689f), new Vector3(356.4328f, 16.65194f, 355.9486f), 0.05f),
            });
            rules.Add("mdlCroco", new[]
            {
                ParentedRule(display, "Neck", new Vector3(1.85595f, 2.36447f, -2.03972f), new Vector3(331.5596f, 123.4068f, 348.1623f), 0.4f),
            });
            rules.Add("mdlCaptain", new[]
            {
                ParentedRule(display, "ThighR", new Vector3(-0.10076f, 0.09968f, 0.12428f), new Vector3(3.88237f, 310.0208f, 177.4998f), 0.03f),
            });
            rules.Add("mdlBandit2", new[]
            {
                ParentedRule(display, "Hat", new Vector3(0.00102f, 0.10506f, 0.134f), new Vector3(313.406f, 32.51733f, 337.5683f), 0.025f),
            });
            rules.Add("mdlScav", new[]
            {
                ParentedRule(display, "Weapon", new Vector3(-4.14449f, -0.57608f, 0.01178f), new Vector3(12.3029f, 277.4858f, 271.6548f), 0.7f),
            });
            rules.Add("mdlEquipmentDrone", new[]
            {
                ParentedRule(display, "GunBarrelBase", new Vector3(0.03055f, 0.24645f, 1.33844f), new Vector3(293.0769f, 93.15293f, 265.6196f), 0.23149f),
            });

            return rules;
        }

        /// <summary>
        /// Added to the impact effect; each time the object is enabled, it runs one deafen check in
        /// the next Update, using the position the effect has by then.
        /// </summary>
        private sealed class GroundZeroDeafenOnImpact : MonoBehaviour
        {
            private bool _pending;

            private void OnEnable()
            {
                _pending = true;
            }

            private void Update()
            {
                if (!_pending) return;
                _pending = false;

                foreach (var camera in CameraRigController.readOnlyInstancesList)
                {
                    var target = camera.target;
                    // Compares squared distances: 120 × 120 = 14400, so a target 100 units away
                    // (10000) is deafened and one 130 units away (16900) is not.
                    if (target && (target.transform.position - transform.position).sqrMagnitude <= Radius * Radius)
                    {
                        // Reuses an existing tracker, so a second impact restarts the deafening
                        // instead of adding a second tracker.
                        var tracker = target.GetComponent<GroundZeroDeafenedTracker>() ?? target.AddComponent<GroundZeroDeafenedTracker>();
                        tracker.Restart();
                    }
                }
                
            }
        }

        /// <summary>
        /// Lives on a camera target while it is deafened; the music hook finds it with
        /// TryGetComponent.
        /// </summary>
        private sealed class GroundZeroDeafenedTracker : MonoBehaviour
        {
            private float _age;

            /// <summary>
            /// Rises linearly with age: -100 at impact, 0 at 2.5 seconds, 100 at DeafenDuration.
            /// </summary>
            internal float MusicHealthValue => Mathf.Lerp(-100f, 100f, _age / DeafenDuration);

            internal void Restart()
            {
                _age = 0f;
            }

            private void FixedUpdate()
            {
                // Destroys only this component, not the target; once it is gone, the hook stops
                // changing the music value.
                _age += Time.fixedDeltaTime;
                if (_age >= DeafenDuration)
                {
                    Destroy(this);
                }
            }
        }
    }
}
