/*
 * Drives each of the four equipment pieces through a stage built by the Start helper, checking
 * what each use does to monsters, the player and the music. Start loads the plugin, builds a Stage
 * with monsters at the given positions and gives the player one piece. Each test then fires the
 * equipment slot and advances simulated time with Step before checking health, buffs, spawned
 * objects and positions. Spawned finds spawned objects by their instance name, and Health reads a
 * body's current health.
 */
using System.Linq;
using GroovyEquipment.Example;
using Rewired.ComponentControls.Effects;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace GroovyEquipment.Tests
{
    public class EquipmentTests
    {
        /// <summary>Loads the plugin, builds the stage and gives the player the named equipment.</summary>
        private static Stage Start(string equipmentName, params Vector3[] monsterPositions)
        {
            // Load runs first so that the equipment is registered and its config is fresh before
            // the stage is built.
            LoadTests.Load();
            var stage = new Stage(monsterPositions);
            // Give must succeed here, so a test never runs without the equipment it names.
            Assert.True(stage.Give(equipmentName));
            return stage;
        }

        /// <summary>
        /// Unity appends "(Clone)" to instantiated copies, so callers pass the full instance name
        /// to match only spawned objects.
        /// </summary>
        private static Transform[] Spawned(string name) =>
            Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToArray();

        private static float Health(CharacterBody body) => body.healthComponent.health;

        [Fact]
        public void GroundZero_lands_on_a_ground_node_after_4s_and_blasts_enemies_within_120m()
        {
            // The near monster at 20 m is inside the 120 m blast and the one at 300 m is outside
            // it, so the second monster shows the radius limit.
            var stage = Start("Ground Zero", new Vector3(0f, 0f, 20f), new Vector3(0f, 0f, 300f));
            DamageInfo blast = null;
            // Keeps the damage info from the last hit on the first monster and keeps the earlier
            // value for hits on any other body, so the blast's damage flags can be checked later.
            GlobalEventManager.onServerDamageDealt += report => blast = report.victimBody == stage.Monsters[0] ? report.damageInfo : blast;

            Assert.True(stage.Player.equipmentSlot.ExecuteIfReady());
            var bomb = Assert.Single(Spawned("GroundZeroBombProjectile(Clone)"));
            // Both modulo checks require the bomb's x and z to be multiples of 10.
            Assert.Equal(0f, bomb.position.x % 10f);
            Assert.Equal(0f, bomb.position.z % 10f);
            // At 3.9 s the blast has not happened yet, and the extra 0.2 s crosses the 4 s fuse.
            stage.Step(3.9f);
            Assert.Equal(1000f, Health(stage.Monsters[0]));
            stage.Step(0.2f);

            // 25 times 12 is 300, so the near monster is left with 700 of its 1000 health.
            Assert.Equal(1000f - 25f * 12f, Health(stage.Monsters[0]));
            Assert.Equal(1000f, Health(stage.Monsters[1]));
            // Unity's bool conversion is false for a destroyed object, so this checks that the
            // bomb projectile is gone after the impact.
            Assert.False(bomb);
            Assert.True(blast.damageType.damageType.HasFlag(DamageType.IgniteOnHit));
            Assert.Equal(DamageSource.Equipment, blast.damageType.damageSource);
            Assert.Single(Spawned("GroundZeroImpactEffect(Clone)"));
        }

        [Fact]
        public void GroundZero_impact_deafens_the_player_and_the_music_recovers_over_5s()
        {
            var stage = Start("Ground Zero");
            stage.Player.equipmentSlot.ExecuteIfReady();

            // 4.1 s is just past the 4 s fuse, so the music parameter is checked right after the
            // impact, near its low end of -100.
            stage.Step(4.1f);
            Assert.InRange(stage.Music.rtpcPlayerHealthValue.value, -100f, -95f);
            stage.Step(2.5f);
            Assert.InRange(stage.Music.rtpcPlayerHealthValue.value, -20f, 20f);
            // After 9.1 s in total the parameter is back at 100 and the tracker component has
            // removed itself from the player.
            stage.Step(2.5f);

            Assert.Equal(100f, stage.Music.rtpcPlayerHealthValue.value);
            Assert.DoesNotContain(stage.Player.gameObject.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "GroundZeroDeafenedTracker");
        }

        [Fact]
        public void Microbot_answers_one_hit_with_a_beam_that_chains_within_60m()
        {
            // The monsters at 10 m and 40 m are 30 m apart, so the chain reaches the second. The
            // third, at 150 m, is 110 m from the nearest other monster and is beyond the 60 m
            // limit.
            var stage = Start("Offensive Microbot", new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, 40f), new Vector3(0f, 0f, 150f));
            // Advances time once before use, and the spinner test does the same, before anything
            // is checked.
            stage.Step(0.1f);
            Assert.True(stage.Player.equipmentSlot.ExecuteIfReady());

            stage.HitPlayer(stage.Monsters[0], 10f, 1f);
            // A single orb effect appears, and its position is fixed at (3, 1, 0).
            Assert.Equal(new Vector3(3f, 1f, 0f), Assert.Single(Spawned("OffensiveMicrobotOrbEffect(Clone)")).position);
            stage.Step(0.5f);
            // Both monsters in the chain drop from 1000 to 910 health, and the buff is used up by
            // the one hit.
            Assert.Equal(new[] { 910f, 910f, 1000f }, stage.Monsters.Select(Health));
            Assert.Empty(stage.Player.activeBuffs);

            // A second hit with no buff left triggers nothing, so health stays the same.
            stage.HitPlayer(stage.Monsters[0], 10f, 1f);
            stage.Step(0.5f);
            Assert.Equal(new[] { 910f, 910f, 1000f }, stage.Monsters.Select(Health));
        }

        [Fact]
        public void Microbot_ignores_a_hit_without_proc_coefficient_and_keeps_its_stack()
        {
            var stage = Start("Offensive Microbot", new Vector3(0f, 0f, 10f));
            stage.Player.equipmentSlot.ExecuteIfReady();

            // A proc coefficient of 0 triggers no beam, and the buff stays so that a later hit can
            // still use it.
            stage.HitPlayer(stage.Monsters[0], 10f, 0f);
            stage.Step(0.5f);

            Assert.Equal(1000f, Health(stage.Monsters[0]));
            Assert.Single(stage.Player.activeBuffs);
        }

        [Fact]
        public void Microbot_fires_at_the_nearest_enemy_when_the_user_hit_itself()
        {
            var stage = Start("Offensive Microbot", new Vector3(0f, 0f, 50f), new Vector3(0f, 0f, 200f));
            stage.Player.equipmentSlot.ExecuteIfReady();

            // The player hits itself, so the beam goes to the monster at 50 m. The monster at 200
            // m is beyond the 60 m chain.
            stage.HitPlayer(stage.Player, 10f, 1f);
            stage.Step(0.5f);

            Assert.Equal(new[] { 910f, 1000f }, stage.Monsters.Select(Health));
        }

        [Fact]
        public void Microbot_chain_never_strikes_an_enemy_twice_and_stops_after_25_hops()
        {
            // 30 monsters are spaced 10 m apart along z, so each next one is within chain range.
            var stage = Start("Offensive Microbot", Enumerable.Range(1, 30).Select(i => new Vector3(0f, 0f, 10f * i)).ToArray());
            stage.Player.equipmentSlot.ExecuteIfReady();

            stage.HitPlayer(stage.Monsters[0], 10f, 1f);
            stage.Step(4f);

            // The first target plus 25 hops strikes 26 monsters once each for 90 damage. The last
            // 4 are never reached.
            Assert.Equal(Enumerable.Repeat(910f, 26).Concat(Enumerable.Repeat(1000f, 4)), stage.Monsters.Select(Health));
        }

        [Fact]
        public void Microbot_display_spins_fast_while_the_buff_holds_and_goes_with_the_display()
        {
            var stage = Start("Offensive Microbot");
            stage.Step(0.1f);
            var spinner = stage.Player.transform.Find("OffensiveMicrobotSpinner(Clone)");
            // Distinct collapses all the rotators under the spinner to the set of speeds they use,
            // so a single-element array means they all agree.
            var speeds = () => spinner.GetComponentsInChildren<RotateAroundAxis>().Select(r => r.speed).Distinct();
            Assert.Equal(new[] { RotateAroundAxis.Speed.Slow }, speeds());

            stage.Player.equipmentSlot.ExecuteIfReady();
            stage.Step(0.1f);
            Assert.Equal(new[] { RotateAroundAxis.Speed.Fast }, speeds());

            // Clearing the equipment removes the display. Unity's bool conversion then reports the
            // spinner as destroyed.
            stage.Player.equipmentSlot.equipmentDef = null;
            stage.Step(0.1f);
            Assert.False(spinner);
        }

        [Fact]
        public void Gateway_swaps_the_user_with_the_monster_in_its_sights()
        {
            // The monster at 30 m straight ahead is in the sights, and the one at 200 m is not
            // targeted.
            var stage = Start("Forgotten Gateway", new Vector3(0f, 0f, 30f), new Vector3(0f, 0f, 200f));
            var slot = stage.Player.equipmentSlot;
            var model = stage.Player.modelLocator.modelTransform;
            stage.Step(0.1f);
            // A time step runs first so the slot can pick its target. The indicator must then
            // point at the near monster's main hurt box.
            Assert.True(slot.targetIndicator.active);
            Assert.Equal("LunarTeleportIndicator", slot.targetIndicator.visualizerPrefab.name);
            Assert.Same(stage.Monsters[0].mainHurtBox.transform, slot.targetIndicator.targetTransform);

            Assert.True(slot.ExecuteIfReady());
            // Partway through the swap, the player is invisible, cannot be hit, cannot move and
            // sits on the fakeActor layer.
            stage.Step(0.1f);
            Assert.Equal(1, model.GetComponent<CharacterModel>().invisibilityCount);
            Assert.Equal(1, model.GetComponent<HurtBoxGroup>().hurtBoxesDeactivatorCounter);
            Assert.False(stage.Player.GetComponent<CharacterMotor>().enabled);
            Assert.Equal(LayerIndex.fakeActor.intVal, stage.Player.gameObject.layer);
            stage.Step(0.4f);

            // After 0.5 s in total the player and the near monster have traded places, the far
            // monster has not moved, and every mid-swap change is undone.
            Assert.Equal(new Vector3(0f, 0f, 30f), stage.Player.transform.position);
            Assert.Equal(Vector3.zero, stage.Monsters[0].transform.position);
            Assert.Equal(new Vector3(0f, 0f, 200f), stage.Monsters[1].transform.position);
            Assert.Equal(0, model.GetComponent<CharacterModel>().invisibilityCount);
            Assert.Equal(0, model.GetComponent<HurtBoxGroup>().hurtBoxesDeactivatorCounter);
            Assert.True(stage.Player.GetComponent<CharacterMotor>().enabled);
            Assert.Equal(LayerIndex.defaultLayer.intVal, stage.Player.gameObject.layer);
        }

        [Fact]
        public void Gateway_without_a_target_fails_and_starts_no_cooldown()
        {
            // A monster at (30, 0, 30) is off to the side, so no target is found. The use then
            // fails without starting a cooldown or showing the indicator.
            var stage = Start("Forgotten Gateway", new Vector3(30f, 0f, 30f));
            stage.Step(0.1f);

            Assert.False(stage.Player.equipmentSlot.ExecuteIfReady());
            Assert.Equal(0f, stage.Player.equipmentSlot.cooldownTimer);
            Assert.False(stage.Player.equipmentSlot.targetIndicator.active);
        }

        [Fact]
        public void Gateway_moves_a_body_owned_by_a_remote_peer_through_the_message()
        {
            var stage = Start("Forgotten Gateway", new Vector3(0f, 0f, 30f));
            // An owner peer of 1 makes the player a remote peer's body, so the swap has to arrive
            // through the network message.
            stage.Player.GetComponent<NetworkIdentity>().ownerPeer = 1;
            stage.Step(0.1f);

            Assert.True(stage.Player.equipmentSlot.ExecuteIfReady());
            stage.Step(0.5f);

            Assert.Equal(new Vector3(0f, 0f, 30f), stage.Player.transform.position);
            Assert.Equal(Vector3.zero, stage.Monsters[0].transform.position);
        }

        [Fact]
        public void PerennialRemnant_ticks_on_enemies_within_30m_for_8s_while_they_hold_its_buff()
        {
            var stage = Start("Perennial Remnant", new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, 100f));
            Assert.True(stage.Player.equipmentSlot.ExecuteIfReady());

            // After 1 s the monster at 10 m has lost 2 times 12, which is 24, and holds the
            // bdPerennialRemnant buff.
            stage.Step(1f);
            Assert.Equal(1000f - 2f * 12f, Health(stage.Monsters[0]));
            Assert.Equal("bdPerennialRemnant", Assert.Single(stage.Monsters[0].activeBuffs).name);
            stage.Step(8f);

            // After 9 s in total the loss is 16 times 12, which is 192, and the buff has expired.
            // The monster at 100 m is outside the 30 m range and keeps all its health.
            Assert.Equal(1000f - 16f * 12f, Health(stage.Monsters[0]));
            Assert.Empty(stage.Monsters[0].activeBuffs);
            Assert.Equal(1000f, Health(stage.Monsters[1]));
        }
    }
}
