/*
 * Checks how the plugin loads and how it configures and registers the four pieces. It also checks
 * the equipment slot's use and cooldown and the asset helpers. Load deletes the config and reloads
 * through Stage while Capture collects whatever is written to the console. RegisteredNames reads
 * the localized names of every custom equipment that ItemAPI holds. Tests run one at a time
 * because they share the console, the config file on disk and the static registries.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GroovyEquipment.Example;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GroovyEquipment.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// All the tests read and write this one config file, named after the plugin GUID.
        /// </summary>
        internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", Main.PluginGUID + ".cfg");
        private static readonly string[] Names = ["Ground Zero", "Offensive Microbot", "Forgotten Gateway", "Perennial Remnant"];

        /// <summary>Loads the plugin with a fresh config and returns what it logged.</summary>
        internal static string Load() => Capture(() =>
        {
            // With the file deleted, the plugin writes its defaults again, so no earlier edit
            // carries over.
            DeleteConfig();
            Stage.Load();
        });

        internal static void DeleteConfig()
        {
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        }

        internal static string Capture(Action action)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // The finally block restores the real console even if the action throws. An
                // exception still propagates, so output is returned only after a normal run.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static string[] RegisteredNames() =>
            ItemAPI.EquipmentDefinitions.Select(custom => Language.GetString(custom.EquipmentDef.nameToken)).ToArray();

        [Fact]
        public void Load_registers_the_four_pieces_and_writes_the_config()
        {
            var output = Load();

            // An empty string means a clean load writes nothing to the console.
            Assert.Equal("", output);
            Assert.Equal(Names, RegisteredNames());
            Assert.Equal(4, ItemAPI.EquipmentDefinitions.Select(custom => custom.EquipmentDef.equipmentIndex).Distinct().Count());
            // Every piece must have a display rule for the mdlCommandoDualies model.
            Assert.All(ItemAPI.EquipmentDefinitions, custom => Assert.True(custom.ItemDisplayRules.ContainsKey("mdlCommandoDualies")));
            Assert.Equal("Forgotten Gateway", Language.GetString("EQUIPMENT_LUNARTELEPORT_NAME"));
            var config = File.ReadAllText(ConfigPath);
            // The config must use "\n" line endings and put a blank line between each section
            // header and its description comment.
            Assert.All(Names, name => Assert.Contains($"[{name}]\n\n## Enable/Disable this equipment\n", config));
            Assert.All(Names, name => Assert.Contains($"Enable {name}? = True", config));
        }

        [Fact]
        public void A_piece_set_to_false_is_neither_registered_nor_usable()
        {
            Load();
            try
            {
                // Only Ground Zero is switched off, and a second load reads the edited file.
                File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("Enable Ground Zero? = True", "Enable Ground Zero? = false"));
                Stage.Load();

                Assert.Equal(Names.Skip(1), RegisteredNames());
                Assert.False(new Stage().Give("Ground Zero"));
            }
            finally
            {
                // Deleting the file in finally keeps the disabled entry out of later tests.
                DeleteConfig();
            }
        }

        [Fact]
        public void A_successful_use_starts_the_cooldown_and_a_disabled_slot_does_nothing()
        {
            Load();
            var stage = new Stage();
            var slot = stage.Player.equipmentSlot;
            stage.Give("Offensive Microbot");

            // A disabled slot refuses to fire, applies no buff and does not start the cooldown.
            slot.equipmentDisabled = true;
            Assert.False(slot.ExecuteIfReady());
            Assert.Empty(stage.Player.activeBuffs);
            Assert.Equal(0f, slot.cooldownTimer);

            slot.equipmentDisabled = false;
            Assert.True(slot.ExecuteIfReady());
            // A successful use sets a 45 s cooldown, and the use that follows fails while it runs.
            Assert.Equal(45f, slot.cooldownTimer);
            Assert.False(slot.ExecuteIfReady());
            Assert.Single(stage.Player.activeBuffs);
        }

        [Fact]
        public void Equipment_that_is_not_the_mods_goes_to_the_original_handler()
        {
            DeleteConfig();
            Engine.Restart();
            EquipmentDef handled = null;
            // The hook is added before the plugins load. It records each definition it receives
            // and reports success for any non-null one.
            On.RoR2.EquipmentSlot.PerformEquipmentAction += (orig, self, equipmentDef) => (handled = equipmentDef) != null;
            Chainloader.LoadPlugins(typeof(Main).Assembly);
            var stage = new Stage();
            var slot = stage.Player.equipmentSlot;

            // A blank EquipmentDef belongs to no piece, so the call must reach the recording hook.
            slot.equipmentDef = ScriptableObject.CreateInstance<EquipmentDef>();
            Assert.True(slot.ExecuteIfReady());
            Assert.Same(slot.equipmentDef, handled);

            handled = null;
            stage.Give("Offensive Microbot");
            // The cooldown is cleared so the first use cannot block this one. The hook must not
            // see the mod's own equipment.
            slot.cooldownTimer = 0f;
            Assert.True(slot.ExecuteIfReady());
            Assert.Null(handled);
        }

        [Fact]
        public void A_missing_bundle_asset_logs_the_error_and_gives_null()
        {
            Load();
            Sprite asset = null;

            // A missing asset path returns null and logs a message that names the path and the
            // bundle.
            var output = Capture(() => asset = Assets.LoadBundleAsset<Sprite>("Assets/Icons/texIconMissing.png"));

            Assert.Null(asset);
            Assert.Contains("Missing asset Assets/Icons/texIconMissing.png in the GroovyEquipment asset bundle.", output);
        }

        [Fact]
        public void GetRenderer_counts_only_renderers_active_up_to_the_root()
        {
            Load();
            var root = new GameObject("Root");
            // The root itself is inactive but its renderers still count, so only objects below the
            // root are checked.
            root.SetActive(false);
            Renderer AddRenderer(string name, Transform parent)
            {
                var child = new GameObject(name);
                child.transform.parent = parent;
                return child.AddComponent<MeshRenderer>();
            }
            var a = AddRenderer("A", root.transform);
            var hidden = new GameObject("Hidden");
            hidden.transform.parent = root.transform;
            hidden.SetActive(false);
            // B sits under an inactive parent, so it is skipped and C becomes index 1.
            AddRenderer("B", hidden.transform);
            var c = AddRenderer("C", root.transform);

            Assert.Same(a, Assets.GetRenderer(root, 0));
            Assert.Same(c, Assets.GetRenderer(root, 1));
            Renderer missing = null;
            // Index 2 is past the 2 counted renderers, so the call returns null and logs the
            // count.
            var output = Capture(() => missing = Assets.GetRenderer(root, 2));
            Assert.Null(missing);
            Assert.Contains("Root only has 2 renderers, could not get renderer 2.", output);
        }
    }
}
