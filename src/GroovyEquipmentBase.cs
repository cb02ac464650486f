/*
 * Template for each equipment piece. Subclasses supply text, visuals and display rules through
 * abstract members, and may override the cooldown and flags. Init turns these into a registered
 * EquipmentDef: it adds the four language strings, builds the definition with tokens derived from
 * LangToken, and hands it with its display rules to ItemAPI. Init then calls Setup and should run
 * once per instance. Activate runs when the equipment is used; the base version returns false,
 * meaning nothing happened.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace GroovyEquipment
{
    internal abstract class GroovyEquipmentBase
    {
        /// <summary>
        /// Null until Init runs; Main then uses it as a dictionary key.
        /// </summary>
        internal EquipmentDef EquipmentDef;
        internal abstract string Name { get; }
        protected abstract string LangToken { get; }
        protected abstract string PickupText { get; }
        protected abstract string DescriptionText { get; }
        protected abstract string LoreText { get; }
        protected abstract GameObject PickupModel { get; }
        protected abstract Sprite Icon { get; }

        protected abstract ItemDisplayRuleDict CreateItemDisplayRules();

        /// <summary>
        /// Cooldown in seconds, used unless a subclass overrides it.
        /// </summary>
        protected virtual float Cooldown => 60f;
        protected virtual bool IsLunar => false;
        protected virtual bool IsBoss => false;
        protected virtual bool EnigmaCompatible => true;
        protected virtual bool CanBeRandomlyTriggered => true;

        internal void Init()
        {
            LanguageAPI.Add($"EQUIPMENT_{LangToken}_NAME", Name);
            LanguageAPI.Add($"EQUIPMENT_{LangToken}_PICKUP", PickupText);
            LanguageAPI.Add($"EQUIPMENT_{LangToken}_DESCRIPTION", DescriptionText);
            LanguageAPI.Add($"EQUIPMENT_{LangToken}_LORE", LoreText);

            EquipmentDef = ScriptableObject.CreateInstance<EquipmentDef>();

            EquipmentDef.name = $"EQUIPMENT_{LangToken}";
            EquipmentDef.nameToken = $"EQUIPMENT_{LangToken}_NAME";
            EquipmentDef.pickupToken = $"EQUIPMENT_{LangToken}_PICKUP";
            EquipmentDef.descriptionToken = $"EQUIPMENT_{LangToken}_DESCRIPTION";
            EquipmentDef.loreToken = $"EQUIPMENT_{LangToken}_LORE";

            EquipmentDef.pickupModelPrefab = PickupModel;
            EquipmentDef.pickupIconSprite = Icon;

            EquipmentDef.appearsInSinglePlayer = true;
            EquipmentDef.appearsInMultiPlayer = true;
            EquipmentDef.canDrop = true;
            EquipmentDef.cooldown = Cooldown;
            EquipmentDef.enigmaCompatible = EnigmaCompatible;
            EquipmentDef.canBeRandomlyTriggered = CanBeRandomlyTriggered;
            EquipmentDef.isLunar = IsLunar;
            EquipmentDef.isBoss = IsBoss;
            // If both IsLunar and IsBoss are set, the lunar colour wins.
            EquipmentDef.colorIndex = IsLunar ? ColorCatalog.ColorIndex.LunarItem
                : IsBoss ? ColorCatalog.ColorIndex.BossItem
                : ColorCatalog.ColorIndex.Equipment;

            ItemAPI.Add(new CustomEquipment(EquipmentDef, CreateItemDisplayRules()));

            // Runs last, so overrides can rely on EquipmentDef being filled in and handed to
            // ItemAPI.
            Setup();
        }

        protected virtual void Setup() { }
        
        /// <summary>
        /// The result is returned to the game as whether the use succeeded.
        /// </summary>
        internal virtual bool Activate(EquipmentSlot equipmentSlot) => false;

        /// <summary>
        /// One scale value is applied to all three axes, so 0.2 gives (0.2, 0.2, 0.2).
        /// </summary>
        protected static ItemDisplayRule ParentedRule(
            GameObject displayModel, string childName, Vector3 localPos, Vector3 localAngles, float localScale
        ) => new()
        {
            ruleType = ItemDisplayRuleType.ParentedPrefab,
            followerPrefab = displayModel,
            childName = childName,
            localPos = localPos,
            localAngles = localAngles,
            localScale = new Vector3(localScale, localScale, localScale)
        };
    }
}
