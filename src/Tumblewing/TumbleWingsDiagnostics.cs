/*
 * Harmony patches that add a timed Tumblewing flight to tumbling players and log diagnostics about
 * it. The wings logic FixedUpdate prefix replaces the game's step on the host. It keeps a
 * per-logic FlightState in a weak table and clears it whenever the player stops tumbling. It gates
 * activation on config, grabs, ground and forced-tumble recovery, then steers toward the camera
 * under a speed cap. Other patches read that state through IsFlightActive: during flight, impacts
 * skip fall damage and add speed-based enemy damage. A separate per-tumble state, armed in
 * TumbleSet and advanced in the tumble's FixedUpdate, logs one velocity reading after a
 * player-started launch.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Tumblewing
{
    internal static class TumbleWingsDiagnostics
    {
        /// <summary>
        /// Tracks one launch measurement: Pending lasts from registration until it is finished, and
        /// WaitingForPostLaunchPhysics is set on the first step after the launch force timer runs
        /// out, so the reading is taken one step later.
        /// </summary>
        private sealed class LaunchMeasurementState
        {
            public bool Pending;
            public bool WaitingForPostLaunchPhysics;
        }

        /// <summary>
        /// Keyed by PlayerTumble instance, and the table does not keep a tumble alive, so entries
        /// need no removal.
        /// </summary>
        private static readonly ConditionalWeakTable<PlayerTumble, LaunchMeasurementState> LaunchMeasurements =
            new();

        internal static void RegisterLaunchMeasurement(PlayerTumble tumble)
        {
            // GetValue creates the state on the first launch and reuses it afterwards; clearing
            // the wait flag makes a repeated launch wait for its own force timer and extra physics
            // step again.
            var state = LaunchMeasurements.GetValue(tumble, _ => new LaunchMeasurementState());
            state.Pending = true;
            state.WaitingForPostLaunchPhysics = false;
        }

        /// <summary>
        /// This and HasWaitedForPhysics return false for a tumble that was never registered.
        /// </summary>
        internal static bool IsLaunchPending(PlayerTumble tumble)
        {
            return LaunchMeasurements.TryGetValue(tumble, out var state) && state.Pending;
        }

        internal static bool HasWaitedForPhysics(PlayerTumble tumble)
        {
            return LaunchMeasurements.TryGetValue(tumble, out var state) &&
                   state.WaitingForPostLaunchPhysics;
        }

        /// <summary>
        /// Only updates an existing entry; an unregistered tumble is ignored, the same as in
        /// FinishLaunchMeasurement.
        /// </summary>
        internal static void MarkPhysicsWaitComplete(PlayerTumble tumble)
        {
            if (LaunchMeasurements.TryGetValue(tumble, out var state))
            {
                state.WaitingForPostLaunchPhysics = true;
            }
        }

        internal static void FinishLaunchMeasurement(PlayerTumble tumble)
        {
            if (LaunchMeasurements.TryGetValue(tumble, out var state))
            {
                state.Pending = false;
            }
        }
    }

    /// <summary>
    /// Logs every request to stop tumbling, with its call stack, before TumbleRequest runs;
    /// requests to start tumbling are ignored.
    /// </summary>
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequest))]
    internal static class TumbleWingsTumbleRequestDiagnostics
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            if (_isTumbling)
            {
                return;
            }

            Tumblewing.Logger.LogWarning(
                "[Diagnostics] Tumble stop requested! " +
                $"Player input: {_playerInput}. " +
                $"Was tumbling: {__instance.isTumbling}.");
            // Skipping one frame leaves this prefix itself out of the trace.
            Tumblewing.Logger.LogWarning(
                "[Diagnostics] TumbleRequest caller:\n" +
                new System.Diagnostics.StackTrace(1, fNeedFileInfo: true));
        }
    }

    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet))]
    internal static class TumbleWingsTumbleSetDiagnostics
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            // Read before the original TumbleSet runs, so this is the state being changed from.
            bool wasTumbling = Traverse.Create(__instance).Field("isTumbling").GetValue<bool>();

            // Logs only a real transition from tumbling to not tumbling, whereas the TumbleRequest
            // patch logs every stop request.
            if (!_isTumbling && wasTumbling)
            {
                Tumblewing.Logger.LogWarning(
                    "[Diagnostics] Tumble is actually being stopped! " +
                    $"Player input: {_playerInput}.");
                Tumblewing.Logger.LogWarning(
                    "[Diagnostics] TumbleSet caller:\n" +
                    new System.Diagnostics.StackTrace(1, fNeedFileInfo: true));
            }
            // A player-initiated start from a non-tumbling state, with a wings upgrade above zero,
            // arms one launch velocity measurement.
            if (
                _isTumbling &&
                _playerInput &&
                !wasTumbling)
            {
                PlayerAvatar avatar = __instance.playerAvatar;
                if (!avatar)
                {
                    return;
                }

                float baseTumbleWings = Traverse.Create(avatar)
                    .Field("upgradeTumbleWings")
                    .GetValue<float>();

                if (baseTumbleWings > 0f)
                {
                    TumbleWingsDiagnostics.RegisterLaunchMeasurement(__instance);
                }
            }
        }
    }

    [HarmonyPatch(typeof(PlayerTumble), "FixedUpdate")]
    internal static class TumbleWingsLaunchMeasurementDiagnostics
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerTumble __instance)
        {
            // Measures only on the host or in singleplayer, where the flight prefix also runs.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (!TumbleWingsDiagnostics.IsLaunchPending(__instance))
            {
                return;
            }

            bool isTumbling = Traverse.Create(__instance)
                .Field("isTumbling")
                .GetValue<bool>();

            // The tumble ended before the launch could be measured, so the measurement is dropped.
            if (!isTumbling)
            {
                TumbleWingsDiagnostics.FinishLaunchMeasurement(__instance);
                return;
            }

            float tumbleForceTimer = Traverse.Create(__instance)
                .Field("tumbleForceTimer")
                .GetValue<float>();

            // Still inside the launch force window, so keep waiting.
            if (tumbleForceTimer > 0f)
            {
                return;
            }

            if (!TumbleWingsDiagnostics.HasWaitedForPhysics(__instance))
            {
                // Wait one more physics step before reading the velocity after the launch.
                TumbleWingsDiagnostics.MarkPhysicsWaitComplete(__instance);
                return;
            }

            // Reached on the second step after tumbleForceTimer hits zero, because the first such
            // step only sets the wait flag.
            Rigidbody rb = Traverse.Create(__instance).Field("rb").GetValue<Rigidbody>();
            if (!rb)
            {
                return;
            }

            Tumblewing.Logger.LogInfo(
                "[Diagnostics] Launch velocity after impulse: " +
                $"{rb.velocity.magnitude:F2} units/s. " +
                $"Velocity: {rb.velocity}.");

            // Ends the measurement, so each launch logs at most one velocity line.
            TumbleWingsDiagnostics.FinishLaunchMeasurement(__instance);
        }
    }

    /// <summary>
    /// Raises the enemy damage of a tumble's own hurt collider by a speed-based bonus while flight
    /// is active, for the length of one EnemyHurt call.
    /// </summary>
    [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
    internal static class TumbleWingsEnemyDamagePatch
    {
        /// <summary>
        /// Static and never cleared, so the collider details are logged for the first EnemyHurt
        /// call only.
        /// </summary>
        private static bool hasLoggedCollider;

        [HarmonyPrefix]
        private static void Prefix(HurtCollider __instance, out int __state)
        {
            // Store the original damage so the postfix can restore it.
            __state = __instance.enemyDamage;
            if (!hasLoggedCollider)
            {
                hasLoggedCollider = true;
                Tumblewing.Logger.LogInfo(
                    $"EnemyHurt called! Collider object: {__instance.gameObject.name}, " +
                    $"Parent: {__instance.transform.parent?.name ?? "None"}, " +
                    $"Original damage: {__instance.enemyDamage}.");
            }

            // Only a collider that has a PlayerTumble among its parents and matches that tumble's
            // hurtCollider gets the bonus; any other hurt collider keeps its damage.
            PlayerTumble tumble = __instance.GetComponentInParent<PlayerTumble>();
            if (!tumble)
            {
                Tumblewing.Logger.LogWarning("EnemyHurt: Could not find PlayerTumble in collider parents.");
                return;
            }

            if (tumble.hurtCollider != __instance)
            {
                Tumblewing.Logger.LogWarning("EnemyHurt: Found PlayerTumble, but its hurtCollider does not match this collider.");
                return;
            }

            PlayerAvatar avatar = tumble.playerAvatar;
            if (!avatar)
            {
                return;
            }

            if (!TumbleWingsFlightPatch.IsFlightActive(avatar))
            {
                Tumblewing.Logger.LogInfo("EnemyHurt called, but Tumblewing flight is inactive.");
                return;
            }
                
            Rigidbody rb = Traverse.Create(tumble).Field("rb").GetValue<Rigidbody>();
            if (!rb)
            {
                Tumblewing.Logger.LogWarning("EnemyHurt: Could not find PlayerTumble Rigidbody.");
                return;
            }

            // Example: at speed 14 the bonus is 16, so a collider with enemyDamage 10 hits for 26
            // during this call.
            float speed = rb.velocity.magnitude;
            int bonusDamage = GetBonusDamage(speed);

            if (bonusDamage <= 0)
            {
                Tumblewing.Logger.LogInfo($"EnemyHurt: Flight speed {speed:F1} is below damage threshold.");
                return;
            }

            // Raised only for this call; every early return above leaves __state equal to the
            // current value, so the postfix restore is correct on every path.
            __instance.enemyDamage += bonusDamage;
            Tumblewing.Logger.LogInfo(
                $"Tumblewing impact! Speed: {speed:F1}, " +
                $"Bonus damage: {bonusDamage}, " +
                $"Total damage: {__instance.enemyDamage}.");
        }

        [HarmonyPostfix]
        private static void Postfix(HurtCollider __instance, int __state)
        {
            // Restore the original value so enemyDamage does not stay raised.
            __instance.enemyDamage = __state;
        }

        /// <summary>
        /// Piecewise linear bonus: 0 below 8, rising to 10 at 12, 22 at 16, 32 at 20 and 40 at 23,
        /// then 4 more per unit above 23. Example: speed 10 gives RoundToInt(Lerp(0, 10, 0.5)) = 5,
        /// and speed 25 gives 40 + 2 * 4 = 48.
        /// </summary>
        private static int GetBonusDamage(float speed)
        {
            if (speed < 8f)
            {
                return 0;
            }

            if (speed < 12f)
            {
                return Mathf.RoundToInt(Mathf.Lerp(0f, 10f, (speed - 8f) / 4f));
            }

            if (speed < 16f)
            {
                return Mathf.RoundToInt(Mathf.Lerp(10f, 22f, (speed - 12f) / 4f));
            }

            if (speed < 20f)
            {
                return Mathf.RoundToInt(Mathf.Lerp(22f, 32f, (speed - 16f) / 4f));
            }

            if (speed < 23f)
            {
                return Mathf.RoundToInt(Mathf.Lerp(32f, 40f, (speed - 20f) / 3f));
            }

            return Mathf.RoundToInt(40f + (speed - 23f) * 4f);
        }
    }

    /// <summary>
    /// Replaces the wings logic's FixedUpdate with the Tumblewing flight; the static helpers below
    /// expose the shared per-logic state to the other patches.
    /// </summary>
    [HarmonyPatch(typeof(ItemUpgradePlayerTumbleWingsLogic), "FixedUpdate")]
    internal static class TumbleWingsFlightPatch
    {
        /// <summary>
        /// Per-tumble flight state, with every field cleared on any step where the player is not
        /// tumbling. HasUsedFlightThisTumble limits flight to one start per tumble, and
        /// RemainingTime counts down from TotalTime while FlightActive is set.
        /// </summary>
        private sealed class FlightState
        {
            public bool HasUsedFlightThisTumble;
            public bool FlightActive;
            public bool WaitingForForcedTumbleRecovery;
            public bool ForcedTumbleRecoveryComplete;
            public bool TumbleOriginRecorded;
            public bool WasManuallyInitiated;
            public float RemainingTime;
            public float TotalTime;
            public bool SpeedCapLogged;
            public bool ActivationDiagnosticsLogged;
        }

        /// <summary>
        /// Keyed by the wings logic component and created lazily through GetValue; the table does
        /// not keep the component alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemUpgradePlayerTumbleWingsLogic, FlightState> TimerStates =
            new();
        /// <summary>
        /// Drift force and speed cap grow with the launch upgrade level: at level 3, drift is 8 + 3
        /// * 0.8 = 10.4 and the cap is 12 + 3 = 15.
        /// </summary>
        private const float BaseDriftForce = 8f;
        private const float DriftForcePerLaunchLevel = 0.8f;
        private const float RotationFollowSpeed = 20f;
        private const float DriftDrag = 1f;
        private const float DriftAngularDrag = 1.5f;
        private const float MaxFlightSpeed = 12f;
        private const float SpeedPerLaunchLevel = 1f;

        /// <summary>
        /// Records whether the current tumble was started by player input; the prefix treats a
        /// tumble as manual only when this ran with true, and clears both flags once the tumble
        /// ends. Does nothing when the avatar has no wings logic.
        /// </summary>
        internal static void RecordTumbleStart(PlayerTumble tumble, bool playerInput)
        {
            if (!tumble || !tumble.playerAvatar)
            {
                return;
            }

            PlayerAvatar avatar = tumble.playerAvatar;

            ItemUpgradePlayerTumbleWingsLogic logic =
                avatar.upgradeTumbleWingsLogic;

            if (!logic)
            {
                return;
            }

            FlightState state = TimerStates.GetValue(
                logic,
                _ => new FlightState());

            state.TumbleOriginRecorded = true;
            state.WasManuallyInitiated = playerInput;

            Tumblewing.Logger.LogInfo(
                $"Tumble origin recorded. Player input: {playerInput}.");
        }

        /// <summary>
        /// Prefers the level stored for the player's steamID in StatsManager's playerUpgradeLaunch
        /// dictionary. If that is missing or not positive, it falls back to the tumble's
        /// tumbleLaunch field, and it never returns less than 0.
        /// </summary>
        private static int GetLaunchUpgradeLevel(PlayerAvatar avatar, PlayerTumble tumble)
        {
            int launchLevel = 0;

            if (StatsManager.instance != null &&
                !string.IsNullOrEmpty(avatar.steamID))
            {
                object launchStatsValue = Traverse.Create(StatsManager.instance)
                    .Field("playerUpgradeLaunch")
                    .GetValue<object>();

                if (launchStatsValue is System.Collections.Generic.Dictionary<string, int> launchStats &&
                    launchStats.TryGetValue(avatar.steamID, out int statsLevel))
                {
                    launchLevel = statsLevel;
                }
            }

            if (launchLevel <= 0 && tumble)
            {
                launchLevel = Traverse.Create(tumble)
                    .Field("tumbleLaunch")
                    .GetValue<int>();
            }

            return Mathf.Max(0, launchLevel);
        }

        [HarmonyPrefix]
        private static bool Prefix(ItemUpgradePlayerTumbleWingsLogic __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return false;
            }

            Traverse logicTraverse = Traverse.Create(__instance);
            bool lateStartDone = logicTraverse.Field("lateStartDone").GetValue<bool>();
            // Waits until the component's own start-up and fetch have finished.
            if (!lateStartDone || !logicTraverse.Field("fetchComplete").GetValue<bool>())
            {
                return false;
            }

            PlayerAvatar avatar = __instance.playerAvatar;
            PlayerTumble tumble = logicTraverse.Field("playerTumble").GetValue<PlayerTumble>();
            PhysGrabObject physGrabObject = logicTraverse.Field("physGrabObject").GetValue<PhysGrabObject>();
            if (!avatar || !tumble || !physGrabObject)
            {
                return false;
            }

            FlightState state = TimerStates.GetValue(__instance, _ => new FlightState());
            bool isTumbling = Traverse.Create(tumble).Field("isTumbling").GetValue<bool>();

            // Any non-tumbling step clears the whole state, so each new tumble starts with flight
            // available again.
            if (!isTumbling)
            {
                state.HasUsedFlightThisTumble = false;
                state.FlightActive = false;
                state.WaitingForForcedTumbleRecovery = false;
                state.ForcedTumbleRecoveryComplete = false;
                state.TumbleOriginRecorded = false;
                state.WasManuallyInitiated = false;
                state.RemainingTime = 0f;
                state.TotalTime = 0f;
                state.SpeedCapLogged = false;
                state.ActivationDiagnosticsLogged = false;
                return false;
            }

            float baseTumbleWings = Traverse.Create(avatar).Field("upgradeTumbleWings").GetValue<float>();
            if (baseTumbleWings <= 0f)
            {
                return false;
            }

            bool pinkToggleEnabled = Traverse.Create(avatar).Field("upgradeTumbleWingsVisualsPink").GetValue<bool>();
            object playerGrabbing = Traverse.Create(physGrabObject).Field("playerGrabbing").GetValue<object>();
            bool isBeingGrabbed = playerGrabbing is System.Collections.ICollection grabbers && grabbers.Count > 0;
            bool hasActiveGravityAffect = Traverse.Create(avatar)
                .Field("activeZeroGravityAffect")
                .GetValue<object>() != null;

            // Disabled, dead, pink visuals on, or under a zero-gravity effect: flight stops and is
            // marked used, so it cannot start again until this tumble ends.
            if (avatar.isDisabled || avatar.deadSet || pinkToggleEnabled || hasActiveGravityAffect)
            {
                state.FlightActive = false;
                state.HasUsedFlightThisTumble = true;
                state.WaitingForForcedTumbleRecovery = false;
                state.ForcedTumbleRecoveryComplete = false;
                state.RemainingTime = 0f;
                return false;
            }

            // Counts as manual only if RecordTumbleStart ran for this tumble with player input.
            bool manuallyInitiated =
                state.TumbleOriginRecorded &&
                state.WasManuallyInitiated;

            bool manualTumbleRequired =
                Tumblewing.RequireManualTumble.Value;

            // With the manual-tumble option on, a forced tumble holds activation until the stun
            // and override timers are at or below zero, no override is set and nobody is grabbing
            // the player. Completion is then remembered for the rest of the tumble.
            if (
                manualTumbleRequired &&
                !manuallyInitiated &&
                !state.HasUsedFlightThisTumble &&
                !state.ForcedTumbleRecoveryComplete)
            {
                if (!state.WaitingForForcedTumbleRecovery)
                {
                    state.WaitingForForcedTumbleRecovery = true;

                    Tumblewing.Logger.LogInfo(
                        "Forced tumble detected. Waiting for the player to regain untumble control.");
                }

                Traverse tumbleTraverse = Traverse.Create(tumble);

                float tumbleStunTimer =
                    tumbleTraverse.Field("tumbleStunTimer").GetValue<float>();

                float tumbleOverrideTimer =
                    tumbleTraverse.Field("tumbleOverrideTimer").GetValue<float>();

                bool tumbleOverride =
                    tumbleTraverse.Field("tumbleOverride").GetValue<bool>();

                bool recoveryComplete =
                    tumbleStunTimer <= 0f &&
                    tumbleOverrideTimer <= 0f &&
                    !tumbleOverride &&
                    !isBeingGrabbed;

                if (!recoveryComplete)
                {
                    return false;
                }

                state.ForcedTumbleRecoveryComplete = true;
                state.WaitingForForcedTumbleRecovery = false;

                Tumblewing.Logger.LogInfo(
                    "Forced tumble recovery complete. Tumblewing activation is now available.");
            }
            if (isBeingGrabbed)
            {
                // Being grabbed by another player blocks activation.
                if (!state.ForcedTumbleRecoveryComplete)
                {
                    // Before forced recovery completes, a grab ends this tumble's flight and marks
                    // it used.
                    state.FlightActive = false;
                    state.HasUsedFlightThisTumble = true;
                    state.WaitingForForcedTumbleRecovery = false;
                    state.RemainingTime = 0f;
                }

                // After recovery, a grab only skips the step, so an active flight's timer pauses
                // while the player is grabbed.
                return false;
            }
            
            bool allowGroundActivation = Tumblewing.AllowGroundTumbleActivation.Value;
            bool isGrounded = SemiFunc.OnGroundCheck(tumble.transform.position, 1f, physGrabObject);
            // Being airborne always qualifies; on the ground, activation depends on the config
            // option.
            bool canActivateFromCurrentState = allowGroundActivation || !isGrounded;

            // Crouching on the ground blocks activation, except after a completed forced-tumble
            // recovery.
            if (
                isGrounded &&
                avatar.isCrouching &&
                !state.ForcedTumbleRecoveryComplete
            )
            {
                canActivateFromCurrentState = false;
            }

            // Logs the activation inputs once, on the first step after forced recovery while
            // flight is still unused.
            if (
                state.ForcedTumbleRecoveryComplete &&
                !state.HasUsedFlightThisTumble &&
                !state.ActivationDiagnosticsLogged
            )
            {
                state.ActivationDiagnosticsLogged = true;

                Tumblewing.Logger.LogInfo(
                    "[Activation Diagnostics] " +
                    $"Grounded: {isGrounded}. " +
                    $"Crouching: {avatar.isCrouching}. " +
                    $"Ground activation allowed: {allowGroundActivation}. " +
                    $"Can activate: {canActivateFromCurrentState}. " +
                    $"Already used: {state.HasUsedFlightThisTumble}. " +
                    $"Recovery complete: {state.ForcedTumbleRecoveryComplete}.");
            }

            // Starts flight at most once per tumble.
            if (!state.HasUsedFlightThisTumble && canActivateFromCurrentState)
            {
                state.HasUsedFlightThisTumble = true;
                state.FlightActive = true;

                // Duration from the wings level: 8 s at level 1, 8 + 7 = 15 s at level 2 and 8 + 7
                // + 5 = 20 s at level 3. Levels below 1 shorten it; for example, 0.5 gives 8 - 3.5
                // = 4.5 s.
                state.TotalTime =
                    8f +
                    7f * Mathf.Min(baseTumbleWings - 1f, 1f) +
                    5f * Mathf.Max(baseTumbleWings - 2f, 0f);

                state.RemainingTime = state.TotalTime;
                state.SpeedCapLogged = false;

                int flightLaunchLevel = GetLaunchUpgradeLevel(avatar, tumble);
                float resolvedMaxSpeed = MaxFlightSpeed +
                                         (flightLaunchLevel * SpeedPerLaunchLevel);

                float steeringForce = 8f + (flightLaunchLevel * DriftForcePerLaunchLevel);

                Tumblewing.Logger.LogInfo(
                    $"Flight started: {state.RemainingTime:F1} seconds. " +
                    $"Launch level: {flightLaunchLevel}. " +
                    $"Flight speed cap: {resolvedMaxSpeed:F1}. " +
                    $"Steering force: {steeringForce:F1}. " +
                    $"Manual tumble: {manuallyInitiated}. " +
                    $"Grounded: {isGrounded}.");
            }

            if (!state.FlightActive)
            {
                return false;
            }

            // Counts down by one physics step. At expiry flight stops, but it stays marked used
            // until the tumble ends.
            state.RemainingTime -= Time.fixedDeltaTime;
            if (state.RemainingTime <= 0f)
            {
                state.RemainingTime = 0f;
                state.FlightActive = false;

                Tumblewing.Logger.LogInfo(
                    "Flight timer expired.");

                return false;
            }

            // The launch level is re-read every step, so the drift force and speed cap follow
            // upgrade changes during flight.
            int launchLevel = GetLaunchUpgradeLevel(avatar, tumble);
            float driftForce = BaseDriftForce + (launchLevel * DriftForcePerLaunchLevel);
            float maxSpeed = MaxFlightSpeed + (launchLevel * SpeedPerLaunchLevel);

            // Called on every active step, so these overrides are renewed continuously and stop
            // being renewed once flight ends.
            physGrabObject.OverrideZeroGravity(0.1f);
            physGrabObject.OverrideDrag(DriftDrag, 0.1f);
            physGrabObject.OverrideAngularDrag(DriftAngularDrag, 0.1f);

            Rigidbody rb = Traverse.Create(physGrabObject).Field("rb").GetValue<Rigidbody>();
            if (rb)
            {
                if (avatar.localCamera)
                {
                    Transform cameraTransform = avatar.localCamera.GetOverrideTransform();
                    if (cameraTransform)
                    {
                        // Turns the tumble toward the camera's forward direction with a torque
                        // impulse from PhysFollowRotation at strength 20.
                        Quaternion lookRot = Quaternion.LookRotation(cameraTransform.forward, Vector3.up);
                        Vector3 torque = SemiFunc.PhysFollowRotation(tumble.transform, lookRot, rb, RotationFollowSpeed);
                        rb.AddTorque(torque, ForceMode.Impulse);

                        Vector3 inputRaw = avatar.InputDirectionRaw;
                        if (inputRaw.sqrMagnitude >= 0.0001f)
                        {
                            // Input z moves along the camera's forward and x along its right. The
                            // length is capped at 1, so partial input stays proportional and
                            // diagonals are not faster.
                            Vector3 dir = cameraTransform.forward * inputRaw.z +
                                          cameraTransform.right * inputRaw.x;
                            if (dir.sqrMagnitude > 1f) dir.Normalize();
                            if (dir.sqrMagnitude >= 0.0001f)
                            {
                                // Multiplying by mass makes the acceleration equal driftForce,
                                // whatever the body's mass.
                                rb.AddForce(dir * driftForce * rb.mass, ForceMode.Force);
                            }
                        }
                    }
                }

                float preClampSpeed = rb.velocity.magnitude;
                // Hard speed cap applied after the steering forces; preClampSpeed keeps the
                // earlier speed for the single log line per flight.
                rb.velocity = Vector3.ClampMagnitude(rb.velocity, maxSpeed);

                if (!state.SpeedCapLogged)
                {
                    state.SpeedCapLogged = true;
                    Tumblewing.Logger.LogInfo(
                        $"Tumblewing speed cap: {maxSpeed:F1}. " +
                        $"Launch level: {launchLevel}. " +
                        $"Steering force: {driftForce:F1}. " +
                        $"Current speed: {preClampSpeed:F1}.");
                }
            }

            // Invokes the avatar's OverrideTumbleWings by name with false and 0.2 on every active
            // flight step.
            Traverse.Create(avatar).Method("OverrideTumbleWings", new object[] { false, 0.2f }).GetValue();
            return false;
        }

        /// <summary>
        /// Returns false when the avatar, its wings logic or its state is missing; the damage and
        /// fall patches use this to tell flight apart from normal tumbling.
        /// </summary>
        internal static bool IsFlightActive(PlayerAvatar avatar)
        {
            return avatar &&
                   avatar.upgradeTumbleWingsLogic &&
                   TimerStates.TryGetValue(avatar.upgradeTumbleWingsLogic, out var timerState) &&
                   timerState.FlightActive;
        }

        /// <summary>
        /// True during flight and, once a forced tumble's recovery has completed, until tumbling
        /// stops or the disable path clears that flag.
        /// </summary>
        internal static bool ShouldPreventAutomaticUntumble(PlayerAvatar avatar)
        {
            if (
                !avatar ||
                !avatar.upgradeTumbleWingsLogic ||
                !TimerStates.TryGetValue(
                    avatar.upgradeTumbleWingsLogic,
                    out var timerState))
            {
                return false;
            }

            return
                timerState.FlightActive ||
                timerState.ForcedTumbleRecoveryComplete;
        }

        /// <summary>
        /// Reports the fraction of the current flight that remains: 20 s total with 5 s left gives
        /// 0.25. After expiry it reports 0 but still returns true; before any flight this tumble,
        /// or with no timer set, it returns false.
        /// </summary>
        internal static bool TryGetFlightProgress(ItemUpgradePlayerTumbleWingsLogic logic, out float progress)
        {
            progress = 0f;

            if (!logic ||
                !TimerStates.TryGetValue(logic, out FlightState state) ||
                !state.HasUsedFlightThisTumble ||
                state.TotalTime <= 0f)
            {
                return false;
            }

            progress = state.FlightActive
                ? Mathf.Clamp01(state.RemainingTime / state.TotalTime)
                : 0f;

            return true;
        }
    }

    /// <summary>
    /// While flight is active, landing impacts deal no damage and reset the local player's falling
    /// state.
    /// </summary>
    [HarmonyPatch(typeof(PlayerTumble), "BreakImpact")]
    internal static class TumbleWingsFallDamagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerTumble __instance)
        {
            PlayerAvatar avatar = __instance.playerAvatar;
            if (!TumbleWingsFlightPatch.IsFlightActive(avatar))
            {
                // Not flying, so the original BreakImpact runs unchanged.
                return true;
            }

            // Clears the pending impact hurt timer and damage before BreakImpact is skipped.
            Traverse.Create(__instance).Field("impactHurtTimer").SetValue(0f);
            Traverse.Create(__instance).Field("impactHurtDamage").SetValue(0);
            if (avatar.isLocal && PlayerController.instance != null)
            {
                PlayerController.instance.CollisionController.ResetFalling();
            }

            return false;
        }
    }
}
