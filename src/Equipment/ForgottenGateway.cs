/*
 * Swaps the user's position with a targeted enemy's through a lunar equipment. A hook on
 * EquipmentSlot.UpdateTargets takes over target selection for this equipment only, using a narrow,
 * line-of-sight cone and a recolored indicator. Activate reruns that search and starts a blink for
 * each body toward the other's starting position. A blink runs as GatewayBlinkState on the body's
 * "Body" state machine where the local peer has authority over that body; otherwise a
 * GatewaySwapMessage goes to clients, and only the one holding authority begins it. Setup must run
 * first because it registers the state and the effect, builds the indicator and installs the hook.
 */
using System;
using System.Linq;
using EntityStates;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using Rewired.ComponentControls.Effects;
using RoR2;
using RoR2.Navigation;
using RoR2BepInExPack;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace GroovyEquipment.Equipment;

internal class ForgottenGateway : GroovyEquipmentBase {
    /// <summary>
    /// Tint applied to both the indicator's text and its sprites.
    /// </summary>
    private static readonly Color IndicatorColor = new(0.655f, 0.69f, 0.92f);
    /// <summary>
    /// Base search distance in metres, also shown in the description; the camera's aim-ray modifier
    /// is added on top when searching.
    /// </summary>
    private const float TargetRange = 65;
    /// <summary>
    /// Built once by CreateIndicator and handed to the slot's indicator whenever a target is found.
    /// </summary>
    private GameObject _targetIndicator;
    
    /// <summary>
    /// Static so GatewayBlinkState can spawn it on entry and exit without a reference to this
    /// equipment; null until Setup runs.
    /// </summary>
    internal static GameObject BlinkEffect { get; private set; }
    
    internal override string Name => "Forgotten Gateway";
    protected override string LangToken => "LUNARTELEPORT";
    protected override string PickupText => "Swap places with a targeted monster.";

    protected override string DescriptionText =>
        $"Quickly <style=cIsUtility>swap places</style> with a targeted monster. Can target monsters within <style=cIsUtility>{TargetRange}m</style>.";

    protected override string LoreText =>
        "<style=cMono># File Search\n# Rallypoint [Redacted]\n# Survivor Log\n# Day 83\n> AUTOTRANSCRIPTION</style>\n\n" +
        "Day 84. Er, 83. We recovered Emma after her transponder cut out over a week ago. It pains me to say that she is no longer with us. She had various relics about her, we assume they were for protection.\n\n" +
        "Of note was a set of alien rings, intially dormant, but they sprung to life when Josh approached the body. The account is that they started rotating widly and stayed near him throughout the journey home. Crew members were spooked but they seem harmless.\n\n" +
        "Moreover, they have applications for near instant travel. Some survivors here have a feel for it, they say you can reach out through them to where you wish to be. Many cannot replicate it, myself included.\n\n" +
        "Our one man \"science\" department thinks he can link them to the ancient teleporters we have discovered nearby. He says the rings help him understand how the structures function. I wish I could understand how he functions, half of what the guy says is gibberish.\n\n" +
        "We hope someone gets this. This could be big.\n\n" +
        "<style=cMono>//--END OF TRANSCRIPTION--//</style>";

    protected override float Cooldown => 15f;

    protected override bool IsLunar => true;

    protected override GameObject PickupModel { get; } =
        Assets.LoadModel("Assets/Models/LunarTeleport/PickupLunarTeleport.prefab");

    protected override Sprite Icon { get; } =
        Assets.LoadBundleAsset<Sprite>("Assets/Icons/texIconPickupLunarTeleport.png");

    /// <summary>
    /// Registers the blink state, builds the indicator, clones the blink effect, then hooks
    /// targeting so the hook never runs before the indicator exists.
    /// </summary>
    protected override void Setup() {
        ContentAddition.AddEntityState<GatewayBlinkState>(out _);
        CreateIndicator();
        BlinkEffect = PrefabAPI.InstantiateClone(
            Assets.Load<GameObject>(GameAssetPathsBetter.RoR2_Base_moon.MoonExitArenaOrbEffect_prefab),
            "TeleportMovementBlink", false);
        // Lets EffectData.scale size the effect, which SpawnBlinkEffect sets from the body's
        // bestFitRadius.
        BlinkEffect.GetComponent<EffectComponent>().applyScale = true;
        ContentAddition.AddEffect(BlinkEffect);
        // The hook fires for every equipment slot, so UpdateTargets has to pass other equipment
        // through untouched.
        On.RoR2.EquipmentSlot.UpdateTargets += UpdateTargets;
    }

    /// <summary>
    /// Clones the lightning indicator, tints its text, drops the bracket child, and reuses the
    /// Captain airstrike crosshair's center sprite on every sprite renderer.
    /// </summary>
    private void CreateIndicator() {
        _targetIndicator = PrefabAPI.InstantiateClone(
            LegacyResourcesAPI.Load<GameObject>("Prefabs/LightningIndicator"), "LunarTeleportIndicator", false);
        Transform textMeshTransform = Assets.FindChild(_targetIndicator, "TextMeshPro");
        if (textMeshTransform && textMeshTransform.TryGetComponent<TextMeshPro>(out var textMesh))
            textMesh.color = IndicatorColor;
        Transform bracketsTransform = Assets.FindChild(_targetIndicator, "Holder/Brackets");
        if (bracketsTransform) Object.DestroyImmediate(bracketsTransform.gameObject);
        Transform centerTransform = Assets.FindChild(
            Assets.Load<GameObject>(GameAssetPathsBetter.RoR2_Base_Captain.CaptainAirstrikeCrosshair_prefab),
            "Center (1)");
        // Null when the crosshair child or its Image is missing; the renderers then keep their own
        // sprites but are still tinted and scaled.
        Sprite centerSprite = centerTransform && centerTransform.TryGetComponent<UnityEngine.UI.Image>(out var centerImage)
            ? centerImage.sprite
            : null;
        // Passing true includes inactive children, so hidden renderers are styled too and keep the
        // same look once they become active.
        foreach (SpriteRenderer spriteRenderer in _targetIndicator.GetComponentsInChildren<SpriteRenderer>(true)) {
            spriteRenderer.color = IndicatorColor;
            if (centerSprite) spriteRenderer.sprite = centerSprite;
            spriteRenderer.transform.localScale = new Vector3(0.5f, 0.5f, 1f);
        }
    }

    /// <summary>
    /// Replaces target selection only while this equipment is the one targeting; the result lands
    /// in currentTarget, which Activate reads.
    /// </summary>
    private void UpdateTargets(On.RoR2.EquipmentSlot.orig_UpdateTargets orig, EquipmentSlot self,
        EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget) {
        // Empty slots and any other equipment fall back to the original targeting logic.
        if (targetingEquipmentIndex == EquipmentIndex.None || targetingEquipmentIndex != EquipmentDef.equipmentIndex) {
            orig(self, targetingEquipmentIndex, userShouldAnticipateTarget);
            return;
        }
        // A target override supplied for a remote client wins over any local search.
        if (self.remoteClientTargetOverride is { } targetOverride) {
            self.currentTarget = targetOverride;
        } else {
            // With no anticipation requested or no team component, the target is cleared instead
            // of searched.
            if (userShouldAnticipateTarget && self.teamComponent) {
                BullseyeSearch targetFinder = self.targetFinder;
                // The modifier widens the range, e.g. a modifier of 5 gives a 70 m limit.
                Ray aimRay = CameraRigController.ModifyAimRayIfApplicable(self.GetAimRay(), self.gameObject, out float modifier);
                // Limits candidates to teams the user's team can hurt.
                targetFinder.teamMaskFilter = TeamMask.GetUnprotectedTeams(self.teamComponent.teamIndex);
                // Sorting by angle makes the first result the body closest to the aim direction,
                // not the nearest one.
                targetFinder.sortMode = BullseyeSearch.SortMode.Angle;
                targetFinder.filterByLoS = true;
                targetFinder.searchOrigin = aimRay.origin;
                targetFinder.searchDirection = aimRay.direction;
                // Only bodies within 10 degrees of the aim ray qualify.
                targetFinder.maxAngleFilter = 10f;
                targetFinder.maxDistanceFilter = TargetRange + modifier;
                targetFinder.viewer = self.characterBody;
                targetFinder.RefreshCandidates();
                // Removes the user's own body so it can never be chosen.
                targetFinder.FilterOutGameObject(self.gameObject);
                // FirstOrDefault yields null when nothing qualifies, giving an empty target info.
                self.currentTarget = new EquipmentSlot.UserTargetInfo(targetFinder.GetResults().FirstOrDefault());
                // The finder belongs to the slot, so its distance limit is reset so later searches
                // through it don't inherit this range.
                targetFinder.maxDistanceFilter = float.PositiveInfinity;
            } else {
                self.currentTarget = new EquipmentSlot.UserTargetInfo();
            }
        }
        // Unity's object-to-bool conversion treats a missing or destroyed transform as no target.
        bool hasTarget = self.currentTarget.transformToIndicateAt;
        if (self.targetIndicator is not null) {
            // The prefab is only swapped in when there is a target; with none, the indicator is
            // just switched off and cleared.
            if (hasTarget) self.targetIndicator.visualizerPrefab = _targetIndicator;
            self.targetIndicator.active = hasTarget;
            self.targetIndicator.targetTransform = hasTarget ? self.currentTarget.transformToIndicateAt : null;
        }
    }

    /// <summary>
    /// Returns false when the user has no body or there is no valid target besides the user;
    /// otherwise it starts both blinks and returns true.
    /// </summary>
    internal override bool Activate(EquipmentSlot equipmentSlot) {
        CharacterBody characterBody = equipmentSlot.characterBody;
        if (!characterBody) return false;
        // Searches again with anticipation on, so activation does not rely on a stale target from
        // the previous update.
        equipmentSlot.UpdateTargets(EquipmentDef.equipmentIndex, true);
        HurtBox hurtBox = equipmentSlot.currentTarget.hurtBox;
        // Resolves the hurtbox to its owning body; a hurtbox without a health component counts as
        // no target.
        CharacterBody hitBody = (hurtBox && hurtBox.healthComponent) ? hurtBox.healthComponent.body : null;
        if (!hitBody || hitBody == characterBody) return false;
        // Both positions are read before either blink starts, so each body heads to where the
        // other stood, e.g. user at A and enemy at B end at B and A.
        Vector3 user = characterBody.transform.position;
        Vector3 target = hitBody.transform.position;
        // The enemy's destination is snapped to the ground graph, while the user lands on the
        // enemy's exact position.
        StartBlink(hitBody, user, false);
        StartBlink(characterBody, target, true);
        // Clears the target so the next update searches afresh.
        equipmentSlot.InvalidateCurrentTarget();
        return true;
    }
    
    /// <summary>
    /// Runs the blink here when this peer has authority over the body; otherwise broadcasts it to
    /// clients, where only the authoritative one acts on it.
    /// </summary>
    private static void StartBlink(CharacterBody body, Vector3 destination, bool ignoreNodes) {
        if (body.hasEffectiveAuthority) GatewayBlinkState.Begin(body, destination, ignoreNodes);
        else new GatewaySwapMessage(body.netId, destination, ignoreNodes).Send(NetworkDestination.Clients);
    }

    /// <summary>
    /// Loads the display model, spins its rings, and maps each listed character model to a child to
    /// parent the display to, with position, rotation and scale.
    /// </summary>
    protected override ItemDisplayRuleDict CreateItemDisplayRules() {
        GameObject lunarTeleportPrefab = Assets.PrepareDisplayModel(Assets.LoadModel(
            "Assets/Models/LunarTeleport/LunarTeleportDisplay.prefab", true));
        // Each ring gets its own speed, and negative values spin the opposite way.
        AddRingRotation(lunarTeleportPrefab, "Ring (1)", 60);
        AddRingRotation(lunarTeleportPrefab, "Ring (2)", -40);
        AddRingRotation(lunarTeleportPrefab, "Ring (3)", 20);
        AddRingRotation(lunarTeleportPrefab, "Ring (4)", -50);
        return new ItemDisplayRuleDict(Array.Empty<ItemDisplayRule>())
        {
            {
                "mdlCommandoDualies", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "LowerArmR",
                        new Vector3(-0.01499f, 0.3849f, 0.01668f),
                        new Vector3(0.72371f, 140.8009f, 175.8595f),
                        0.11687f)
                }
            },
            {
                "mdlHuntress", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "LowerArmR",
                        new Vector3(0.01525f, 0.28057f, -0.00644f),
                        new Vector3(355.8147f, 3.38143f, 176.8621f),
                        0.08726f)
                }
            },
            {
                "mdlToolbot", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "LowerArmR",
                        new Vector3(0.00014f, 4.11163f, -0.02346f),
                        new Vector3(359.2167f, 133.8593f, 358.0013f),
                        1.31762f)
                }
            },
            {
                "mdlEngi", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "LowerArmR",
                        new Vector3(-0.01053f, 0.20799f, 0.01551f),
                        new Vector3(1.29187f, 284.0298f, 355.5136f),
                        0.136f)
                }
            },
            {
                "mdlMage", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "LowerArmR",
                        new Vector3(-0.00254f, 0.20906f, -0.00773f),
                        new Vector3(0.43699f, 45.4785f, 356.8247f),
                        0.1457f)
                }
            },
            {
                "mdlMerc", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "Chest",
                        new Vector3(-0.00238f, 0.16628f, -0.22046f),
                        new Vector3(285.8216f, 27.31519f, 332.6601f),
                        0.1162f)
                }
            },
            {
                "mdlTreebot", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "WeaponPlatform",
                        new Vector3(-0.00581f, 0.04873f, 0.34198f),
                        new Vector3(359.9016f, 122.6209f, 359.4202f),
                        0.29269f)
                }
            },
            {
                "mdlLoader", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "MechLowerArmL",
                        new Vector3(0.01207f, 0.54728f, -0.02222f),
                        new Vector3(355.8719f, 15.82778f, 3.46181f),
                        0.19808f)
                }
            },
            {
                "mdlCroco", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "MouthMuzzle",
                        new Vector3(0.00665f, 0.08985f, -0.23356f),
                        new Vector3(307.0141f, 121.9761f, 50.50682f),
                        2.11859f)
                }
            },
            {
                "mdlCaptain", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "LowerArmR",
                        new Vector3(0.00522f, 0.37717f, -0.0071f),
                        new Vector3(6.67231f, 15.95711f, 359.4266f),
                        0.14574f)
                }
            },
            {
                "mdlBandit2", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "SideWeapon",
                        new Vector3(-0.00237f, -0.22585f, 0.11418f),
                        new Vector3(358.0904f, 49.65118f, 180.0239f),
                        0.06458f)
                }
            },
            {
                "mdlScav", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "LowerArmL",
                        new Vector3(0.14249f, 3.03238f, 0.09675f),
                        new Vector3(3.12649f, 7.07253f, 356.1373f),
                        1.25916f)
                }
            },
            {
                "mdlEquipmentDrone", new[]
                {
                    ParentedRule(lunarTeleportPrefab, "GunBarrelBase",
                        new Vector3(-0.06608f, -0.55368f, 1.0439f),
                        new Vector3(352.9329f, 282.5455f, 358.9288f),
                        0.49771f)
                }
            },
        };
    }
    
    /// <summary>
    /// Missing rings are skipped; the fast speed is double the slow one, and the ring starts on
    /// slow.
    /// </summary>
    private static void AddRingRotation(GameObject display, string ringName, float speed) {
        Transform ringTransform = Assets.FindChild(display, ringName);
        if (!ringTransform) return;
        RotateAroundAxis rotateAroundAxis = ringTransform.gameObject.AddComponent<RotateAroundAxis>();
        rotateAroundAxis.rotateAroundAxis = RotateAroundAxis.RotationAxis.Z;
        rotateAroundAxis.relativeTo = Space.Self;
        rotateAroundAxis.fastRotationSpeed = speed * 2;
        rotateAroundAxis.slowRotationSpeed = speed;
        rotateAroundAxis.speed = RotateAroundAxis.Speed.Slow;
    }
}

/// <summary>
/// Entity state that hides a body, disables its hurtboxes and motors, slides it to a destination,
/// and restores everything on exit.
/// </summary>
internal class GatewayBlinkState : BaseState {
    /// <summary>
    /// Units per second, so a 60 m swap takes 60 / 150 = 0.4 s.
    /// </summary>
    private const float Speed = 150f;

    private Vector3 _blinkStart;
    private Vector3 _blinkDestination;
    private bool _ignoreNodes;
    private float _duration;
    /// <summary>
    /// Set once the body reaches the destination so later ticks don't move it again.
    /// </summary>
    private bool _hasBlinked;
    /// <summary>
    /// Guards OnExit so the counters and layer are restored only once.
    /// </summary>
    private bool _hasExited;
    private CharacterModel _characterModel;
    private HurtBoxGroup _hurtBoxGroup;

    /// <summary>
    /// Queues the blink on the body's "Body" state machine; bodies without one are teleported at
    /// once instead.
    /// </summary>
    internal static void Begin(CharacterBody body, Vector3 destination, bool ignoreNodes) {
        EntityStateMachine bodyStateMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
        if (bodyStateMachine)
            bodyStateMachine.SetNextState(new GatewayBlinkState
            {
                _blinkDestination = destination,
                _ignoreNodes = ignoreNodes
            });
        else TeleportHelper.TeleportBody(body, destination);
    }

    public override void OnEnter() {
        base.OnEnter();
        // The start is taken on entry, so the duration measures from wherever the body actually
        // is.
        _blinkStart = transform.position;
        // Only the authority snaps, and only bodies with a character motor whose destination isn't
        // flagged to ignore nodes.
        if (isAuthority && !_ignoreNodes && characterMotor) SnapDestinationToGround();
        // Zero when start and destination coincide, which FixedUpdate treats as instant arrival.
        _duration = Vector3.Distance(_blinkStart, _blinkDestination) / Speed;
        if (GetModelTransform() is { } modelTransform) {
            _characterModel = modelTransform.GetComponent<CharacterModel>();
            _hurtBoxGroup = modelTransform.GetComponent<HurtBoxGroup>();
        }
        // Counters rather than flags, so other effects that hide the body stay balanced; OnExit
        // decrements each one.
        if (_characterModel) _characterModel.invisibilityCount++;
        if (_hurtBoxGroup) _hurtBoxGroup.hurtBoxesDeactivatorCounter++;
        SpawnBlinkEffect();
        if (characterMotor) {
            characterMotor.enabled = false;
        }
        if (rigidbodyMotor) {
            rigidbodyMotor.enabled = false;
        }
        // Moves the body to the fake-actor layer for the blink; RebuildCollidableLayers makes the
        // motor pick up the change.
        gameObject.layer = LayerIndex.fakeActor.intVal;
        if (characterMotor) {
            characterMotor.Motor.RebuildCollidableLayers();
        }
    }

    /// <summary>
    /// Moves the destination to the closest ground node for the body's hull, keeping the body's
    /// offset from its feet so the feet land on the node.
    /// </summary>
    private void SnapDestinationToGround() {
        // Without scene info or a ground graph the raw destination is kept.
        if (SceneInfo.instance is not { } sceneInfo || !sceneInfo.groundNodes) return;
        NodeGraph.NodeIndex closestNode =
            sceneInfo.groundNodes.FindClosestNode(_blinkDestination, characterBody.hullClassification);
        if (closestNode != NodeGraph.NodeIndex.invalid
            && sceneInfo.groundNodes.GetNodePosition(closestNode, out Vector3 nodePos)) {
            // E.g. a transform 1 unit above the feet and a node at (0,0,0) give a destination of
            // (0,1,0).
            _blinkDestination = nodePos + (transform.position - characterBody.footPosition);
        }
    }
    
    /// <summary>
    /// Only the authority moves the body; other peers just run the enter and exit visuals.
    /// </summary>
    public override void FixedUpdate() {
        base.FixedUpdate();
        if (!isAuthority) return;
        // Velocity is zeroed every tick so nothing builds up while the motor is disabled.
        if (characterMotor) characterMotor.velocity = Vector3.zero;
        if (!_hasBlinked) {
            // E.g. a duration of 0.4 and a fixedAge of 0.2 give 0.5, halfway; a zero duration
            // jumps straight to 1.
            float blinkProgress = _duration > 0 ? fixedAge / _duration : 1;
            SetPosition(Vector3.Lerp(_blinkStart, _blinkDestination, blinkProgress));
            if (blinkProgress >= 1f) {
                _hasBlinked = true;
                SetPosition(_blinkDestination);
            }
        }
        // Hands control back to the main state once the duration has passed.
        if (fixedAge >= _duration) {
            outer.SetNextStateToMain();
        }
    }
    
    /// <summary>
    /// Uses the motor when there is one, otherwise teleports the game object; the motor path also
    /// resets rotation to identity.
    /// </summary>
    private void SetPosition(Vector3 position) {
        if (characterMotor)
            characterMotor.Motor.SetPositionAndRotation(position, Quaternion.identity);
        else TeleportHelper.TeleportGameObject(gameObject, position);
    }
    
    public override void OnExit() {
        if (!_hasExited) {
            _hasExited = true;
            // Sets the default layer, whatever layer the object had before entry.
            gameObject.layer = LayerIndex.defaultLayer.intVal;
            if (characterMotor) {
                characterMotor.Motor.RebuildCollidableLayers();
                characterMotor.enabled = true;
            }
            if (rigidbodyMotor) rigidbodyMotor.enabled = true;
            if (_characterModel) _characterModel.invisibilityCount--;
            if (_hurtBoxGroup) _hurtBoxGroup.hurtBoxesDeactivatorCounter--;
            // Spawns a second effect at the arrival point to match the one spawned on entry.
            SpawnBlinkEffect();
        }
        base.OnExit();
    }
    
    /// <summary>
    /// The effect is spawned locally without network transmission, at the body's core, with a
    /// random rotation and a size based on the body's bestFitRadius.
    /// </summary>
    private void SpawnBlinkEffect() {
        EffectManager.SpawnEffect(ForgottenGateway.BlinkEffect, new EffectData
        {
            origin = characterBody.corePosition,
            rotation = UnityEngine.Random.rotation,
            scale = characterBody.bestFitRadius
        }, false);
    }

    /// <summary>
    /// Sends the destination and flag so copies of the state on other peers get them; OnDeserialize
    /// must read them in the same order.
    /// </summary>
    public override void OnSerialize(NetworkWriter writer) {
        base.OnSerialize(writer);
        writer.Write(_blinkDestination);
        writer.Write(_ignoreNodes);
    }

    public override void OnDeserialize(NetworkReader reader) {
        base.OnDeserialize(reader);
        _blinkDestination = reader.ReadVector3();
        _ignoreNodes = reader.ReadBoolean();
    }

    /// <summary>
    /// Frozen priority keeps ordinary states from cutting the blink short and leaving the body
    /// hidden.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
}

/// <summary>
/// Carries a blink request to the peer that has authority over the body.
/// </summary>
internal struct GatewaySwapMessage : INetMessage {
    private NetworkInstanceId _bodyNetId;
    private Vector3 _destination;
    private bool _ignoreNodes;
    
    internal GatewaySwapMessage(NetworkInstanceId bodyNetId, Vector3 destination, bool ignoreNodes) {
        _bodyNetId = bodyNetId;
        _destination = destination;
        _ignoreNodes = ignoreNodes;
    }
    
    /// <summary>
    /// The write order must match the read order in Deserialize.
    /// </summary>
    public void Serialize(NetworkWriter writer) {
        writer.Write(_bodyNetId);
        writer.Write(_destination);
        writer.Write(_ignoreNodes);
    }

    public void Deserialize(NetworkReader reader) {
        _bodyNetId = reader.ReadNetworkId();
        _destination = reader.ReadVector3();
        _ignoreNodes = reader.ReadBoolean();
    }

    /// <summary>
    /// Ignored when the body can't be found or this peer lacks authority over it, so only one peer
    /// starts the blink.
    /// </summary>
    public void OnReceived() {
        GameObject bodyObject = Util.FindNetworkObject(_bodyNetId);
        CharacterBody characterBody = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
        if (characterBody && characterBody.hasEffectiveAuthority) GatewayBlinkState.Begin(characterBody, _destination, _ignoreNodes);
    }
}
