/*
 * Plugin entry point. On load it sets up logging and assets, registers a network message, and
 * reads an on/off setting for each equipment piece before registering it. Enabled pieces are
 * indexed by their EquipmentDef. A hook on EquipmentSlot.PerformEquipmentAction sends uses of
 * those definitions to the piece's Activate, and all other equipment goes to the game's original
 * handler.
 */
using System.Collections.Generic;
using BepInEx;
using GroovyEquipment.Equipment;
using R2API.Networking;
using RoR2;

namespace GroovyEquipment
{
    [BepInDependency("com.bepis.r2api.dot", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.items", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Main : BaseUnityPlugin
    {
        public const string PluginGUID = "com.elrizo.GroovyEquipment";
        public const string PluginAuthor = "ElriZo";
        public const string PluginName = "GroovyEquipment";
        public const string PluginVersion = "1.1.0";
        
        internal static Main Instance { get; private set; }
        
        /// <summary>
        /// Holds only enabled pieces, keyed for the hook's lookup.
        /// </summary>
        private readonly Dictionary<EquipmentDef, GroovyEquipmentBase> _equipmentByDef = [];

        public void Awake()
        {
            Instance = this;

            Log.Init(Logger);
            // Must run before any Init, because the equipment constructors and Init read models
            // from the bundle.
            Assets.Load();

            NetworkingAPI.RegisterMessageType<GatewaySwapMessage>();

            GroovyEquipmentBase[] equipment =
            [
                new GroundZero(),
                new OffensiveMicrobot(),
                new ForgottenGateway(),
                new PerennialRemnant(),
            ];

            foreach (var gEquipment in equipment)
            {
                // The config section and key are built from Name and default to enabled. Disabled
                // pieces skip Init, so they are neither registered nor mapped.
                if (!Config.Bind(gEquipment.Name, $"Enable {gEquipment.Name}?", true, "Enable/Disable this equipment").Value)
                {
                    continue;
                }
                gEquipment.Init();
                _equipmentByDef[gEquipment.EquipmentDef] = gEquipment;
            }
            
            // Installed after the map is filled.
            On.RoR2.EquipmentSlot.PerformEquipmentAction += PerformEquipmentAction;
        }

        private bool PerformEquipmentAction(On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig, EquipmentSlot self, EquipmentDef equipmentdef)
        {
            if (equipmentdef && _equipmentByDef.TryGetValue(equipmentdef, out var gEquipment))
            {
                // For these definitions the original handler is never called. A disabled slot
                // returns false without running Activate.
                return !self.equipmentDisabled && gEquipment.Activate(self);
            }
            return orig(self, equipmentdef);
        }
    }
}
