/*
 * The host's part: loads the plugin as BepInEx would and builds a small stage: ground nodes on a 10 m grid, a
 * player at the origin aiming along +z with a camera and music, and a monster at each given position. Every body
 * has 1000 health; the player deals 12 damage with no crit chance. Each second the first monster hits the player.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Navigation;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace GroovyEquipment.Example
{
    public class Stage
    {
        public readonly CharacterBody Player;
        public readonly CharacterBody[] Monsters;
        public readonly MusicController Music;
        private float _untilMonsterHit = 1f;

        /// <summary>Starts the game afresh and loads the plugin.</summary>
        public static void Load()
        {
            Engine.Restart();
            Chainloader.LoadPlugins(typeof(Main).Assembly);
        }

        public Stage(params Vector3[] monsterPositions)
        {
            var groundNodes = ScriptableObject.CreateInstance<NodeGraph>();
            for (var x = -200; x <= 200; x += 10)
            {
                for (var z = -200; z <= 200; z += 10) groundNodes.nodePositions.Add(new Vector3(x, 0f, z));
            }
            var stage = new GameObject("Stage");
            stage.AddComponent<SceneInfo>().groundNodes = groundNodes;
            stage.AddComponent<OrbManager>();
            Player = Spawn("Player", Vector3.zero, TeamIndex.Player, "mdlCommandoDualies");
            Player.gameObject.AddComponent<EquipmentSlot>();
            var camera = new GameObject("Camera");
            camera.transform.parent = Player.transform;
            camera.AddComponent<CameraRigController>().target = Player.gameObject;
            Music = stage.AddComponent<MusicController>();
            Monsters = monsterPositions.Select((position, i) => Spawn($"Monster {i + 1}", position, TeamIndex.Monster, "mdlLemurian")).ToArray();
        }

        private static CharacterBody Spawn(string name, Vector3 position, TeamIndex team, string modelName)
        {
            var bodyObject = new GameObject(name);
            bodyObject.transform.position = position;
            bodyObject.AddComponent<NetworkIdentity>();
            bodyObject.AddComponent<TeamComponent>().teamIndex = team;
            var health = bodyObject.AddComponent<HealthComponent>();
            health.health = health.fullHealth = 1000f;
            bodyObject.AddComponent<KinematicCharacterMotor>();
            bodyObject.AddComponent<CharacterMotor>();
            bodyObject.AddComponent<EntityStateMachine>().customName = "Body";
            var model = new GameObject(modelName);
            model.transform.parent = bodyObject.transform;
            new GameObject("Chest").transform.parent = model.transform;
            model.AddComponent<HurtBoxGroup>();
            model.AddComponent<HurtBox>().healthComponent = health;
            bodyObject.AddComponent<ModelLocator>().modelTransform = model.transform;
            var body = bodyObject.AddComponent<CharacterBody>();
            body.damage = 12f;
            model.AddComponent<CharacterModel>().body = body;
            return body;
        }

        /// <summary>Gives the player the enabled equipment of that name; false when there is none.</summary>
        public bool Give(string equipmentName)
        {
            var equipment = ItemAPI.EquipmentDefinitions.Select(custom => custom.EquipmentDef)
                .FirstOrDefault(def => Language.GetString(def.nameToken) == equipmentName);
            Player.equipmentSlot.equipmentDef = equipment;
            return equipment;
        }

        public void HitPlayer(CharacterBody attacker, float damage, float procCoefficient) =>
            Player.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damage,
                attacker = attacker.gameObject,
                procCoefficient = procCoefficient,
                position = Player.transform.position
            });

        /// <summary>Steps time for the given seconds, calling afterStep after each step.</summary>
        public void Step(float seconds, Action afterStep = null)
        {
            for (var steps = (int)Math.Round(seconds / Time.fixedDeltaTime); steps > 0; steps--)
            {
                Engine.Step();
                _untilMonsterHit -= Time.fixedDeltaTime;
                if (_untilMonsterHit <= 1e-4f && Monsters.Length > 0)
                {
                    _untilMonsterHit += 1f;
                    HitPlayer(Monsters[0], 10f, 1f);
                }
                afterStep?.Invoke();
            }
        }
    }
}
