/*
 * Chain lightning that strikes a hurtbox, then hops to the nearest other enemy until its bounces
 * run out. Begin spawns the travelling visual. OnArrival deals electrical equipment damage and
 * fires the global on-hit events. If bounces remain, it queues a fresh orb starting from the
 * struck position. Every orb in one chain shares the same _bouncedObjects list and BullseyeSearch,
 * so a health component that was damaged is never picked again.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace GroovyEquipment
{
    internal class GroovyLightningOrb : Orb
    {
        public GameObject effectPrefab;
        public float damageValue;
        public GameObject attacker;
        public TeamIndex teamIndex;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        /// <summary>
        /// Counts hops after this hit. A value of 3 allows up to four hits: orbs with 3, 2, 1 and 0
        /// remaining each strike, and the one at 0 stops.
        /// </summary>
        public int bouncesRemaining;
        /// <summary>
        /// Radius around the struck position in which the next target is sought.
        /// </summary>
        public float range = 20f;

        /// <summary>
        /// Passed by reference to each follow-up orb, so the whole chain shares one list.
        /// </summary>
        private List<HealthComponent> _bouncedObjects = [];
        private BullseyeSearch _search;

        public override void Begin()
        {
            // The orb's duration is sent as genericFloat so the visual travels for as long as the
            // orb.
            var effectData = new EffectData
            {
                origin = origin,
                genericFloat = duration
            };
            effectData.SetHurtBoxReference(target);
            EffectManager.SpawnEffect(effectPrefab, effectData, true);
        }

        public override void OnArrival()
        {
            // If the target is gone on arrival, the chain ends with no damage and no bounce.
            if (!target) return;

            var healthComponent = target.healthComponent;
            if (healthComponent)
            {
                var info = new DamageInfo()
                {
                    damage = damageValue,
                    attacker = attacker,
                    inflictor = null,
                    force = Vector3.zero,
                    crit = isCrit,
                    procChainMask = procChainMask,
                    procCoefficient = procCoefficient,
                    position = target.transform.position,
                    damageColorIndex = damageColorIndex,
                    damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Electrical,
                        DamageSource.Equipment),
                    inflictedHurtbox = target
                };
                healthComponent.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, healthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(info, healthComponent.gameObject);
                // A target is recorded only when damage was dealt to it.
                _bouncedObjects.Add(healthComponent);
            }

            if (bouncesRemaining <= 0) return;

            var hurtBox = PickNextTarget(target.transform.position);
            // The chain ends when no unhit enemy is within range.
            if (!hurtBox) return;

            // The next orb copies every damage setting. Only its origin, target and remaining
            // bounce count differ.
            OrbManager.instance.AddOrb(new GroovyLightningOrb
            {
                duration = duration,
                origin = target.transform.position,
                target = hurtBox,
                effectPrefab = effectPrefab,
                damageValue = damageValue,
                attacker = attacker,
                teamIndex = teamIndex,
                isCrit = isCrit,
                procChainMask = procChainMask,
                procCoefficient = procCoefficient,
                damageColorIndex = damageColorIndex,
                bouncesRemaining = bouncesRemaining - 1,
                range = range,
                _bouncedObjects = _bouncedObjects,
                _search = _search
            });
        }

        private HurtBox PickNextTarget(Vector3 position)
        {
            // Created on the first bounce, then handed down the chain and reused.
            _search ??= new BullseyeSearch();
            _search.searchOrigin = position;
            _search.searchDirection = Vector3.zero;
            // Targets every team except neutral and the attacker's own team.
            _search.teamMaskFilter = TeamMask.allButNeutral;
            _search.teamMaskFilter.RemoveTeam(teamIndex);
            // Line of sight is not required, so bounces can pass through walls.
            _search.filterByLoS = false;
            _search.sortMode = BullseyeSearch.SortMode.Distance;
            _search.maxDistanceFilter = range;
            _search.RefreshCandidates();
            // Results are sorted nearest first, so this returns the closest enemy not yet hit, or
            // null.
            return _search.GetResults().FirstOrDefault(hurtBox => !_bouncedObjects.Contains(hurtBox.healthComponent));
        }
    }
}
