/*
 * Equipment whose use puts a damage-over-time blight on every enemy within 30 m of its user for 8
 * s. Setup creates and registers a non-stacking debuff, then registers a DoT tied to it and keeps
 * the returned index; Activate needs that index, so Setup must run before any use. Activate
 * gathers enemy hurtboxes in a sphere around the user, keeps one per body, and inflicts the DoT on
 * each with the user as attacker.
 */
using R2API;
using RoR2;
using System;
using UnityEngine;

namespace GroovyEquipment.Equipment
{
    class PerennialRemnant : GroovyEquipmentBase
    {
        private const float Radius = 30f;
        private const float Duration = 8f;
        private const float TickInterval = 0.5f;
        private const float DamageCoefficient = 1f;
        private static readonly Color Green = new Color(0.45f, 0.8f, 0.3f);
        private BuffDef _remnantBuff;
        private DotController.DotIndex _dotIndex;

        internal override string Name => "Perennial Remnant";

        protected override string LangToken => "PERENNIALREMNANT";

        protected override string PickupText => "Blight every enemy around you.";

        /// <summary>
        /// The constants are rendered with default float formatting: 30 gives "30m", 1 × 100 gives
        /// "100% damage", and 0.5 and 8 appear as they are, so changing a constant changes the
        /// text.
        /// </summary>
        protected override string DescriptionText => $"Blight all enemies within <style=cIsUtility>{Radius}m</style>, dealing <style=cIsDamage>{DamageCoefficient * 100f}% damage</style> every <style=cIsUtility>{TickInterval}</style> seconds for <style=cIsUtility>{Duration}</style> seconds.";

        protected override string LoreText => "\"It was growing out of the wreck when we found it, and it is still growing now. Cut it back and it comes again, a little greener, a little closer. Nothing else in the hold is alive anymore.\"\n\n- Salvage log, final entry";

        /// <summary>
        /// The model is loaded when the instance is constructed, so it is ready before
        /// CreateItemDisplayRules prepares it.
        /// </summary>
        protected override GameObject PickupModel { get; } = Assets.LoadModel("Assets/Models/PerennialRemnant/PickupPerennialRemnant.prefab", false);

        protected override Sprite Icon { get; } = Assets.LoadBundleAsset<Sprite>("Assets/Icons/texIconPickupPerennialRemnant.png");

        protected override void Setup()
        {
            _remnantBuff = ScriptableObject.CreateInstance<BuffDef>();
            _remnantBuff.name = "bdPerennialRemnant";
            _remnantBuff.buffColor = Green;
            _remnantBuff.iconSprite = Assets.LoadBundleAsset<Sprite>("Assets/Icons/texBuffPerennialRemnant.png");
            _remnantBuff.canStack = false;
            _remnantBuff.isDebuff = true;
            ContentAddition.AddBuffDef(_remnantBuff);

            // As the description states, each tick is worth 100% of the attacker's damage every
            // 0.5 s, which makes 16 ticks over 8 s.
            _dotIndex = DotAPI.RegisterDotDef(TickInterval, DamageCoefficient, DamageColorIndex.Item, _remnantBuff);
        }

        internal override bool Activate(EquipmentSlot equipmentSlot)
        {
            var body = equipmentSlot.characterBody;
            // Without a CharacterBody there is no position or team to search from, so the use
            // reports failure.
            if (!body) return false;

            var search = new SphereSearch
            {
                origin = body.corePosition,
                radius = Radius,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
            };
            // Keeps only hurtboxes on the user's enemy teams, which leaves out the user's own team
            // and Neutral. It then keeps one hurtbox per body, so a body with several hurtboxes
            // gets a single DoT per use.
            var enemies = search.RefreshCandidates()
                .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(body.teamComponent.teamIndex))
                .FilterCandidatesByDistinctHurtBoxEntities()
                .GetHurtBoxes();
            foreach (var hurtBox in enemies)
            {
                // The DoT goes on the object of the hurtbox's HealthComponent, and the user is the
                // attacker, so its damage comes from the user's damage stat.
                DotController.InflictDot(hurtBox.healthComponent.gameObject, body.gameObject, _dotIndex, Duration);
            }

            // True even when no enemy was in range, so such a use still counts as made.
            return true;
        }

        protected override ItemDisplayRuleDict CreateItemDisplayRules()
        {
            var display = Assets.PrepareDisplayModel(PickupModel);
            // With no default rules, a model not named below shows no display.
            var rules = new ItemDisplayRuleDict(Array.Empty<ItemDisplayRule>());

            // Keys are character model names; each model gets one rule on its named child.
            rules.Add("mdlCommandoDualies", new[] { ParentedRule(display, "Pelvis", Vector3.zero, Vector3.zero, 0.05f) });
            rules.Add("mdlHuntress", new[] { ParentedRule(display, "ThighL", Vector3.zero, Vector3.zero, 0.05f) });
            rules.Add("mdlToolbot", new[] { ParentedRule(display, "HandR", Vector3.zero, Vector3.zero, 0.5f) });
            rules.Add("mdlEngi", new[] { ParentedRule(display, "HandL", Vector3.zero, Vector3.zero, 0.07f) });
            rules.Add("mdlMage", new[] { ParentedRule(display, "LowerArmR", Vector3.zero, Vector3.zero, 0.05f) });
            rules.Add("mdlMerc", new[] { ParentedRule(display, "ThighL", Vector3.zero, Vector3.zero, 0.05f) });
            rules.Add("mdlTreebot", new[] { ParentedRule(display, "FlowerBase", Vector3.zero, Vector3.zero, 0.1f) });
            rules.Add("mdlLoader", new[] { ParentedRule(display, "Chest", Vector3.zero, Vector3.zero, 0.05f) });
            rules.Add("mdlCroco", new[] { ParentedRule(display, "Neck", Vector3.zero, Vector3.zero, 0.4f) });
            rules.Add("mdlCaptain", new[] { ParentedRule(display, "ThighR", Vector3.zero, Vector3.zero, 0.05f) });
            rules.Add("mdlBandit2", new[] { ParentedRule(display, "Hat", Vector3.zero, Vector3.zero, 0.03f) });
            rules.Add("mdlScav", new[] { ParentedRule(display, "Weapon", Vector3.zero, Vector3.zero, 0.7f) });
            rules.Add("mdlEquipmentDrone", new[] { ParentedRule(display, "GunBarrelBase", Vector3.zero, Vector3.zero, 0.25f) });

            return rules;
        }
    }
}
