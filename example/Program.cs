/*
 * Example run: loads the plugin, builds the stage with a monster at each given position, gives the player the
 * named equipment, uses it, steps time for 10 s and prints what changed each step.
 *   dotnet run --project example -- "<equipment name>" x,y,z [x,y,z ...]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using UnityEngine;

namespace GroovyEquipment.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- \"<equipment name>\" x,y,z [x,y,z ...]");
                return 2;
            }
            // Load comes before the stage and Give, so that whatever the plugin registers with
            // ItemAPI while it loads is there when Give looks the name up.
            Stage.Load();
            // Each argument after the name is one monster position: "3,0,5" gives Vector3(3, 0,
            // 5). Invariant culture keeps the dot as the decimal point in any locale, fewer than
            // three numbers throws, and extra numbers are dropped.
            var stage = new Stage(args.Skip(1)
                .Select(arg => arg.Split(',').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray())
                .Select(xyz => new Vector3(xyz[0], xyz[1], xyz[2])).ToArray());
            // Give compares the name exactly with each registered equipment's translated name;
            // with no match the run ends with code 1.
            if (!stage.Give(args[0]))
            {
                Console.WriteLine($"No enabled equipment is named \"{args[0]}\".");
                return 1;
            }
            GlobalEventManager.onServerDamageDealt += report => Console.WriteLine(
                $"t={Time.time:0.00}s  {report.victimBody.name} took {report.damageDealt:0.##} damage from {(report.attackerBody ? report.attackerBody.name : "nothing")}");

            // shown keeps the last line printed for each tracked object, so later prints write
            // only what changed and can tell which objects disappeared.
            var shown = new Dictionary<object, string>();
            stage.Step(0.1f);
            Print(stage, shown, true);
            var slot = stage.Player.equipmentSlot;
            // used is false when nothing is held, the slot is still cooling down, or the action
            // reports failure; on success cooldownTimer holds the equipment's cooldown.
            var used = slot.ExecuteIfReady();
            Console.WriteLine($"t={Time.time:0.00}s  Player uses {args[0]}: {(used ? "succeeded" : "failed")}, cooldown {slot.cooldownTimer:0.#} s");
            stage.Step(10f, () => Print(stage, shown, false));
            Console.WriteLine("At the end:");
            // A fresh empty dictionary with all set prints every current line and reports nothing
            // as gone, leaving shown as it was.
            Print(stage, [], true);
            return 0;
        }

        /// <summary>
        /// Prints every body's position, health and buffs, the player's target, the music player-health value and
        /// the spawned objects, each line when it changes (the music value when it moves by 20 or more).
        /// </summary>
        private static void Print(Stage stage, Dictionary<object, string> shown, bool all)
        {
            var now = new Dictionary<object, string>();
            foreach (var body in stage.Monsters.Prepend(stage.Player))
            {
                var buffs = body.activeBuffs.GroupBy(buff => buff.name).Select(group => $"{group.Key} x{group.Count()}");
                now[body] = $"{body.name}: at {body.transform.position}, health {body.healthComponent.health:0.##}, buffs [{string.Join(", ", buffs)}]";
            }
            var slot = stage.Player.equipmentSlot;
            now[slot] = "Player's target: " + (slot.currentTarget.rootObject
                ? $"{slot.currentTarget.rootObject.name}, indicator {slot.targetIndicator.visualizerPrefab.name}" : "none");
            foreach (var spawned in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => !t.parent && t.name.EndsWith("(Clone)")))
            {
                now[spawned] = $"{spawned.name}: at {spawned.position}";
            }
            var music = stage.Music.rtpcPlayerHealthValue.value;
            // The music line is rewritten only on a full print, the first time, or when the value
            // has moved 20 or more from the number that ends the last printed line: after 97 was
            // printed, 76.5 prints and 80 does not. Otherwise the stored line is kept, so it
            // compares equal and the baseline stays at the last printed value.
            if (all || !shown.TryGetValue(stage.Music, out var last) || Math.Abs(music - float.Parse(last.Split(' ').Last())) >= 20f)
            {
                now[stage.Music] = $"Music player-health value: {music:0.#}";
            }
            else now[stage.Music] = last;
            foreach (var line in now.Where(pair => all || !shown.TryGetValue(pair.Key, out var old) || old != pair.Value).Select(pair => pair.Value))
            {
                Console.WriteLine($"t={Time.time:0.00}s  {line}");
            }
            // Objects tracked before but missing now are reported once by their name, the text
            // before the first colon, and then dropped; ToArray is needed because shown changes
            // inside the loop.
            foreach (var gone in shown.Keys.Except(now.Keys).ToArray())
            {
                Console.WriteLine($"t={Time.time:0.00}s  {shown[gone].Split(':')[0]}: gone");
                shown.Remove(gone);
            }
            foreach (var pair in now) shown[pair.Key] = pair.Value;
        }
    }
}
