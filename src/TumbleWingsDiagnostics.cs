/*
 * Replaces the tumble-wings upgrade's per-tick behaviour with a timed, camera-steered flight and
 * adds logging around tumbling. A TumbleSet prefix records whether each tumble began from player
 * input. The replacement FixedUpdate of ItemUpgradePlayerTumbleWingsLogic reads that origin,
 * decides when one flight per tumble may start, and runs its timer and cooldown in a FlightState
 * kept per logic object while steering the body. Other patches read that state: enemy hits gain
 * speed-based bonus damage, impact damage is skipped during flight, the wings bar shows flight or
 * recharge progress, and untumble requests are held back. Separate diagnostics log tumble stops
 * with stack traces and the body speed right after a manual launch.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Tracks one launch-speed measurement per PlayerTumble. The TumbleSet diagnostic registers it, and
/// the FixedUpdate postfix advances and finishes it.
/// </summary>
internal static class TumbleWingsDiagnostics
{
    /// <summary>
    /// ConditionalWeakTable does not keep its keys alive, so an entry disappears with its
    /// PlayerTumble and needs no manual cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerTumble, LaunchMeasurementState> LaunchMeasurements = new();

    /// <summary>
    /// Pending means a measurement is still open. WaitingForPostLaunchPhysics turns true once the
    /// one extra physics step after the force timer has been waited out.
    /// </summary>
    private sealed class LaunchMeasurementState
    {
        public bool Pending;
        public bool WaitingForPostLaunchPhysics;
    }

    /// <summary>
    /// Creates the entry on first use and always rearms it. Clearing the second flag makes a new
    /// launch wait its own extra physics step, even if an earlier measurement was cut short.
    /// </summary>
    internal static void RegisterLaunchMeasurement(PlayerTumble tumble)
    {
        var state = LaunchMeasurements.GetValue(
            tumble,
            static _ => new LaunchMeasurementState());

        state.Pending = true;
        state.WaitingForPostLaunchPhysics = false;
    }

    /// <summary>
    /// Returns false for tumbles that were never registered, so the FixedUpdate postfix does
    /// nothing for them.
    /// </summary>
    internal static bool IsLaunchPending(PlayerTumble tumble)
    {
        return LaunchMeasurements.TryGetValue(
                   tumble,
                   out LaunchMeasurementState state)
               && state.Pending;
    }

    /// <summary>
    /// True only after MarkPhysicsWaitComplete has run since the last registration.
    /// </summary>
    internal static bool HasWaitedForPhysics(PlayerTumble tumble)
    {
        return LaunchMeasurements.TryGetValue(
                   tumble,
                   out LaunchMeasurementState state)
               && state.WaitingForPostLaunchPhysics;
    }

    /// <summary>
    /// Both this and FinishLaunchMeasurement ignore unregistered tumbles instead of creating
    /// entries.
    /// </summary>
    internal static void MarkPhysicsWaitComplete(
        PlayerTumble tumble)
    {
        if (LaunchMeasurements.TryGetValue(
                tumble,
                out LaunchMeasurementState state))
        {
            state.WaitingForPostLaunchPhysics = true;
        }
    }

    internal static void FinishLaunchMeasurement(
        PlayerTumble tumble)
    {
        if (LaunchMeasurements.TryGetValue(
                tumble,
                out LaunchMeasurementState state))
        {
            state.Pending = false;
        }
    }
}

/// <summary>
/// Logs every request to stop tumbling, including ones the original method may ignore, together
/// with who asked for it.
/// </summary>
[HarmonyPatch(typeof(PlayerTumble), "TumbleRequest")]
internal static class TumbleWingsTumbleRequestDiagnostics
{
    [HarmonyPrefix]
    private static void Prefix(
        PlayerTumble __instance,
        bool _isTumbling,
        bool _playerInput)
    {
        // Start requests are not logged; only stop requests matter to this diagnostic.
        if (_isTumbling)
            return;

        Tumblewing.PluginLogger.LogWarning(
            "[Diagnostics] Tumble stop requested! "
            + $"Player input: {_playerInput}. "
            + $"Was tumbling: {__instance.isTumbling}.");

        // Skipping one frame drops this prefix from the trace, so the first frame shown is the
        // caller of TumbleRequest. Passing true asks for file and line details where symbols
        // allow.
        System.Diagnostics.StackTrace stackTrace =
            new(1, true);

        Tumblewing.PluginLogger.LogWarning(
            "[Diagnostics] TumbleRequest caller:\n"
            + stackTrace);
    }
}

/// <summary>
/// Runs before TumbleSet and compares the requested state with the current one. A real stop gets a
/// warning and a stack trace, and a manual start with the wings upgrade opens a launch measurement.
/// </summary>
[HarmonyPatch(typeof(PlayerTumble), "TumbleSet")]
internal static class TumbleWingsTumbleSetDiagnostics
{
    [HarmonyPrefix]
    private static void Prefix(
        PlayerTumble __instance,
        bool _isTumbling,
        bool _playerInput)
    {
        // Read before the original method runs, so this is the state the call is about to change.
        bool wasTumbling =
            Traverse.Create(__instance)
                .Field("isTumbling")
                .GetValue<bool>();

        // Only a true-to-false change counts as an actual stop; a repeated stop request on a
        // non-tumbling player is not logged here.
        if (!_isTumbling && wasTumbling)
        {
            Tumblewing.PluginLogger.LogWarning(
                "[Diagnostics] Tumble is actually being stopped! "
                + $"Player input: {_playerInput}.");

            System.Diagnostics.StackTrace stackTrace =
                new(1, true);

            Tumblewing.PluginLogger.LogWarning(
                "[Diagnostics] TumbleSet caller:\n"
                + stackTrace);
        }

        // Registers a measurement only for a fresh, player-initiated tumble by someone with a
        // positive wings upgrade value.
        if (_isTumbling && _playerInput && !wasTumbling)
        {
            PlayerAvatar playerAvatar = __instance.playerAvatar;

            if (!playerAvatar)
                return;

            float upgradeTumbleWings =
                Traverse.Create(playerAvatar)
                    .Field("upgradeTumbleWings")
                    .GetValue<float>();

            if (upgradeTumbleWings > 0f)
            {
                TumbleWingsDiagnostics
                    .RegisterLaunchMeasurement(__instance);
            }
        }
    }
}

/// <summary>
/// Runs after each PlayerTumble physics tick on the host or in singleplayer. It logs the body speed
/// once the launch force has finished and one more physics step has passed.
/// </summary>
[HarmonyPatch(typeof(PlayerTumble), "FixedUpdate")]
internal static class TumbleWingsLaunchMeasurementDiagnostics
{
    [HarmonyPostfix]
    private static void Postfix(
        PlayerTumble __instance)
    {
        // Only the host or a singleplayer session logs, so a measurement registered on another
        // client stays pending without output.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        if (!TumbleWingsDiagnostics.IsLaunchPending(
                __instance))
            return;

        bool isTumbling =
            Traverse.Create(__instance)
                .Field("isTumbling")
                .GetValue<bool>();

        // If the tumble ended before the launch settled, the measurement is closed without
        // logging.
        if (!isTumbling)
        {
            TumbleWingsDiagnostics.FinishLaunchMeasurement(
                __instance);
            return;
        }

        float tumbleForceTimer =
            Traverse.Create(__instance)
                .Field("tumbleForceTimer")
                .GetValue<float>();

        // A positive tumbleForceTimer means the launch force is still being applied, so the
        // measurement waits.
        if (tumbleForceTimer > 0f)
            return;

        // On the first tick with the timer at zero, only the wait is marked. The velocity is read
        // on the next tick, so it reflects the step after the impulse.
        if (!TumbleWingsDiagnostics.HasWaitedForPhysics(
                __instance))
        {
            TumbleWingsDiagnostics.MarkPhysicsWaitComplete(
                __instance);

            return;
        }

        Rigidbody rb =
            Traverse.Create(__instance)
                .Field("rb")
                .GetValue<Rigidbody>();

        if (!rb)
            return;

        // Logged once per registration, because FinishLaunchMeasurement clears Pending right
        // after.
        Tumblewing.PluginLogger.LogInfo(
            "[Diagnostics] Launch velocity after impulse: "
            + $"{rb.velocity.magnitude:F2} units/s. "
            + $"Velocity: {rb.velocity}.");

        TumbleWingsDiagnostics.FinishLaunchMeasurement(
            __instance);
    }
}

/// <summary>
/// Adds speed-based bonus damage to the hit a flying player's tumble collider deals to an enemy.
/// The bonus lasts for this one EnemyHurt call only.
/// </summary>
[HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
internal static class TumbleWingsEnemyDamagePatch
{
    /// <summary>
    /// Static, so the collider details are logged once for the whole session rather than once per
    /// collider.
    /// </summary>
    private static bool hasLoggedCollider;

    [HarmonyPrefix]
    private static void Prefix(
        HurtCollider __instance,
        out int __state)
    {
        // Saving the original value first means the postfix can restore it on every path,
        // including the early returns below.
        __state = __instance.enemyDamage;

        if (!hasLoggedCollider)
        {
            hasLoggedCollider = true;

            Tumblewing.PluginLogger.LogInfo(
                "EnemyHurt called! Collider object: "
                + __instance.gameObject.name
                + ", Parent: "
                + (__instance.transform.parent
                    ? __instance.transform.parent.name
                    : "None")
                + ", "
                + $"Original damage: {__instance.enemyDamage}.");
        }

         PlayerTumble tumble =
             __instance.GetComponentInParent<PlayerTumble>();

         if (!tumble)
         {
             Tumblewing.PluginLogger.LogWarning(
                 "EnemyHurt: Could not find PlayerTumble "
                 + "in collider parents.");

             return;
         }

         // The parent search can find a PlayerTumble whose hurtCollider is a different collider;
         // only that tumble's own collider gets the bonus.
         if (tumble.hurtCollider != __instance)
         {
             Tumblewing.PluginLogger.LogWarning(
                 "EnemyHurt: Found PlayerTumble, but its "
                 + "hurtCollider does not match this collider.");

             return;
         }

         PlayerAvatar avatar = tumble.playerAvatar;

         if (!avatar)
             return;

         // No bonus unless TumbleWingsFlightPatch has an active flight for this avatar.
         if (!TumbleWingsFlightPatch.IsFlightActive(avatar))
         {
             Tumblewing.PluginLogger.LogInfo(
                 "EnemyHurt called, but Tumblewing "
                 + "flight is inactive.");

             return;
         }

         Rigidbody rb =
             Traverse.Create(tumble)
                 .Field("rb")
                 .GetValue<Rigidbody>();

         if (!rb)
         {
             Tumblewing.PluginLogger.LogWarning(
                 "EnemyHurt: Could not find "
                 + "PlayerTumble Rigidbody.");

             return;
         }

        float speed = rb.velocity.magnitude;

        int bonusDamage = GetBonusDamage(speed);

        if (bonusDamage <= 0)
        {
            Tumblewing.PluginLogger.LogInfo(
                $"EnemyHurt: Flight speed {speed:F1} "
                + "is below damage threshold.");

            return;
        }

        // The bonus is added to the collider's field so the original EnemyHurt uses the raised
        // value. The postfix then puts the saved value back.
        __instance.enemyDamage += bonusDamage;

        Tumblewing.PluginLogger.LogInfo(
            $"Tumblewing impact! Speed: {speed:F1}, "
            + $"Bonus damage: {bonusDamage}, "
            + $"Total damage: {__instance.enemyDamage}.");
    }

    /// <summary>
    /// Restores the damage saved by the prefix, so bonuses never accumulate across hits.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(
        HurtCollider __instance,
        int __state)
    {
        __instance.enemyDamage = __state;
    }

    /// <summary>
    /// A piecewise linear curve that maps speed to bonus damage, rounded to the nearest integer.
    /// Below 8 it gives 0. Sample values: speed 10 gives 5, 14 gives 16, 18 gives 27 and 21.5 gives
    /// 36. The segments meet at 10, 22, 32 and 40.
    /// </summary>
    private static int GetBonusDamage(float speed)
    {
        if (speed < 8f)
            return 0;

        if (speed < 12f)
        {
            return Mathf.RoundToInt(
                Mathf.Lerp(
                    0f,
                    10f,
                    (speed - 8f) / 4f));
        }

        if (speed < 16f)
        {
            return Mathf.RoundToInt(
                Mathf.Lerp(
                    10f,
                    22f,
                    (speed - 12f) / 4f));
        }

        if (speed < 20f)
        {
            return Mathf.RoundToInt(
                Mathf.Lerp(
                    22f,
                    32f,
                    (speed - 16f) / 4f));
        }

        if (speed < 23f)
        {
            return Mathf.RoundToInt(
                Mathf.Lerp(
                    32f,
                    40f,
                    (speed - 20f) / 3f));
        }

        // From 23 upward the curve grows by 4 per unit of speed without a cap, so speed 25 gives
        // 48.
        return Mathf.RoundToInt(
            40f + ((speed - 23f) * 4f));
    }
}

/// <summary>
/// While a flight is active, skips the original BreakImpact entirely and clears its pending impact
/// damage. Otherwise the original runs unchanged.
/// </summary>
[HarmonyPatch(typeof(PlayerTumble), "BreakImpact")]
internal static class TumbleWingsFallDamagePatch
{
    [HarmonyPrefix]
     private static bool Prefix(PlayerTumble __instance)
     {
         PlayerAvatar avatar = __instance.playerAvatar;

         if (!TumbleWingsFlightPatch.IsFlightActive(avatar))
             return true;

         // Zeroing the timer and damage drops any impact hurt already queued by the tumble.
         Traverse.Create(__instance)
             .Field("impactHurtTimer")
             .SetValue(0f);

         Traverse.Create(__instance)
            .Field("impactHurtDamage")
            .SetValue(0);

        // Resetting the fall state matters only for the local player's own controller.
        if (avatar.isLocal &&
            PlayerController.instance != null)
        {
            PlayerController.instance
                .CollisionController.ResetFalling();
        }

         // Returning false skips BreakImpact only in the flight case; all other cases returned
         // true above.
         return false;
     }
}

/// <summary>
/// Replaces ItemUpgradePlayerTumbleWingsLogic.FixedUpdate. Every path of its prefix returns false,
/// so the original body never runs and all wings behaviour comes from this class.
/// </summary>
[HarmonyPatch(
    typeof(ItemUpgradePlayerTumbleWingsLogic),
    "FixedUpdate")]
internal static class TumbleWingsFlightPatch
{
    private const float BaseDriftForce = 7f;
    private const float DriftForcePerLaunchLevel = 0.8f;
    private const float RotationFollowSpeed = 20f;
    private const float DriftDrag = 1f;
    private const float DriftAngularDrag = 1.5f;
    private const float MaxFlightSpeed = 12f;
    private const float SpeedPerLaunchLevel = 1f;
    /// <summary>
    /// Cooldown drains at full rate while locked (red) and at two thirds of that rate afterwards
    /// (orange).
    /// </summary>
    private const float RedRechargeRate = 1f;
    private const float OrangeRechargeRate = 0.6666667f;
    /// <summary>
    /// A locked cooldown unlocks once a quarter of it has drained. For a 10 s cooldown that
    /// threshold is 7.5 s remaining.
    /// </summary>
    private const float UnlockRechargePercentage = 0.25f;

    /// <summary>
    /// Entries are created only by RecordTumbleStart and the prefix, and both run only on the
    /// master client or in singleplayer. Elsewhere the lookups below find nothing and report no
    /// flight.
    /// </summary>
    private static readonly ConditionalWeakTable<
        ItemUpgradePlayerTumbleWingsLogic,
        FlightState> TimerStates = new();

    /// <summary>
    /// Holds one player's flight and cooldown state across ticks. The per-tumble fields are cleared
    /// when tumbling stops; the cooldown fields survive between tumbles.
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
        public float CurrentFlightUsedTime;
        public float CooldownRemaining;
        public float CooldownAddedTotal;
        public float CooldownStartProgress;
        public float CooldownUnlockThreshold;
        public bool CooldownLocked;
        public bool SpeedCapLogged;
        public bool ActivationDiagnosticsLogged;
        /// <summary>
        /// Starts at 1 so that a first flight with no cooldown shows a full bar.
        /// </summary>
        public float FlightStartProgress = 1f;
    }

    /// <summary>
    /// Marks how the current tumble began, so the prefix can tell a manual tumble from a forced
    /// one. The flags are cleared when tumbling ends.
    /// </summary>
    internal static void RecordTumbleStart(
        PlayerTumble tumble,
        bool playerInput)
    {
        if (!tumble || !tumble.playerAvatar)
            return;

        var avatar = tumble.playerAvatar;

        var logic = avatar.upgradeTumbleWingsLogic;

        if (logic)
        {
            FlightState state = TimerStates.GetValue(
                logic,
                static _ => new FlightState());

            state.TumbleOriginRecorded = true;
            state.WasManuallyInitiated = playerInput;

            Tumblewing.PluginLogger.LogInfo(
                $"Tumble origin recorded. Player input: {playerInput}.");
        }
    }

    /// <summary>
    /// The bar fraction during recharge. It moves linearly from CooldownStartProgress to 1 as the
    /// cooldown drains. Example: start 0, added total 10, remaining 7.5 gives elapsed 0.25 and
    /// progress 0.25.
    /// </summary>
    private static float GetCooldownProgress(
        FlightState state)
    {
        if (state.CooldownRemaining <= 0f ||
            state.CooldownAddedTotal <= 0f)
        {
            return 0f;
        }

        float elapsedProgress =
            1f - Mathf.Clamp01(
                state.CooldownRemaining
                / state.CooldownAddedTotal);

        return Mathf.Lerp(
            state.CooldownStartProgress,
            1f,
            elapsedProgress);
    }

    /// <summary>
    /// Called every tick before anything else, so the cooldown keeps draining even during a new
    /// flight. With recharge disabled, all cooldown fields are zeroed each tick.
    /// </summary>
    private static void UpdateCooldown(
        FlightState state)
    {
        if (!Tumblewing.EnableRecharge.Value)
        {
            state.CooldownRemaining = 0f;
            state.CooldownAddedTotal = 0f;
            state.CooldownStartProgress = 0f;
            state.CooldownUnlockThreshold = 0f;
            state.CooldownLocked = false;
            return;
        }

        if (state.CooldownRemaining <= 0f)
            return;

        // Example: 10 s locked drains to 7.5 s in 2.5 s. The remaining 7.5 s at two thirds rate
        // takes 11.25 s more.
        float rechargeMultiplier =
            state.CooldownLocked
                ? RedRechargeRate
                : OrangeRechargeRate;

        state.CooldownRemaining -=
            (Time.fixedDeltaTime * rechargeMultiplier);

        // Unlocking lets a flight start again, but the rest of the cooldown keeps draining at the
        // orange rate.
        if (state.CooldownLocked &&
            state.CooldownRemaining <=
                state.CooldownUnlockThreshold)
        {
            state.CooldownLocked = false;

            Tumblewing.PluginLogger.LogInfo(
                "Cooldown lockout complete. Flight is available again. Orange recharge continues.");
        }

        if (state.CooldownRemaining <= 0f)
        {
            state.CooldownRemaining = 0f;
            state.CooldownAddedTotal = 0f;
            state.CooldownStartProgress = 0f;
            state.CooldownUnlockThreshold = 0f;
            state.CooldownLocked = false;

            Tumblewing.PluginLogger.LogInfo(
                "Tumblewing cooldown fully recharged.");
        }
    }

    /// <summary>
    /// Converts flight time used into cooldown time, one second per second flown, added on top of
    /// any cooldown still pending.
    /// </summary>
    private static void AddFlightUsage(
        FlightState state,
        float usedTime,
        bool fullyExhausted)
    {
        if (!Tumblewing.EnableRecharge.Value)
            return;

        if (usedTime > 0f)
        {
            // The bar fraction at the moment flight ends, carried over as the starting point of
            // the recharge bar. When RemainingTime was already zeroed, this gives 0.
            float newCooldownStartProgress =
                state.TotalTime > 0f
                    ? state.FlightStartProgress
                        * Mathf.Clamp01(
                            state.RemainingTime
                            / state.TotalTime)
                    : 0f;

            state.CooldownRemaining += usedTime;
            state.CooldownStartProgress =
                newCooldownStartProgress;
            // The total is reset to the new sum, so GetCooldownProgress measures from this point
            // rather than from the earlier cooldown.
            state.CooldownAddedTotal = state.CooldownRemaining;
        }

        // Only a flight that ran out its timer locks. Flights ended early by landing, grabbing or
        // blocking add cooldown without the red lockout.
        if (fullyExhausted)
        {
            state.CooldownLocked = true;
            state.CooldownUnlockThreshold =
                state.CooldownRemaining
                * (1f - UnlockRechargePercentage);

            Tumblewing.PluginLogger.LogInfo(
                "Full flight duration used. Red cooldown activated. "
                + $"Cooldown: {state.CooldownRemaining:F1}s.");
        }
    }

    /// <summary>
    /// Safe to call every tick: it acts only on an active flight and then clears FlightActive, so
    /// usage is never added twice.
    /// </summary>
    private static void EndFlight(
        FlightState state,
        bool fullyExhausted)
    {
        if (!state.FlightActive)
            return;

        AddFlightUsage(
            state,
            state.CurrentFlightUsedTime,
            fullyExhausted);

        state.CurrentFlightUsedTime = 0f;
        state.FlightActive = false;
    }

    /// <summary>
    /// Takes the launch upgrade level from StatsManager's playerUpgradeLaunch dictionary keyed by
    /// the avatar's steamID.
    /// </summary>
    private static int GetLaunchUpgradeLevel(
        PlayerAvatar avatar,
        PlayerTumble tumble)
    {
        int upgradeLevel = 0;

        if (StatsManager.instance != null &&
            !string.IsNullOrEmpty(avatar.steamID))
        {
            object playerUpgradeLaunch =
                Traverse.Create(StatsManager.instance)
                    .Field("playerUpgradeLaunch")
                    .GetValue();

            if (playerUpgradeLaunch is
                Dictionary<string, int> upgradeLevels &&
                upgradeLevels.TryGetValue(
                    avatar.steamID,
                    out int storedUpgradeLevel))
            {
                upgradeLevel = storedUpgradeLevel;
            }
        }

        // Falls back to the tumble's own tumbleLaunch field when the dictionary gave nothing
        // positive. The level is clamped to at least 0.
        if (upgradeLevel <= 0 &&
            tumble)
        {
            upgradeLevel =
                Traverse.Create(tumble)
                    .Field("tumbleLaunch")
                    .GetValue<int>();
        }

        return Mathf.Max(0, upgradeLevel);
    }

    /// <summary>
    /// Runs each physics tick in this order: cooldown, tumble end, blocking conditions,
    /// forced-tumble gating, grabbing, surface rules, activation, then the active-flight step.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(
        ItemUpgradePlayerTumbleWingsLogic __instance)
    {
        // Returning false here also skips the original on non-host clients, so the wings do
        // nothing there.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return false;

        Traverse logic = Traverse.Create(__instance);

        // Waits until the original logic has finished its own startup and fetched its references.
        if (!logic.Field("lateStartDone").GetValue<bool>() ||
            !logic.Field("fetchComplete").GetValue<bool>())
            return false;

        PlayerAvatar playerAvatar = __instance.playerAvatar;
        PlayerTumble playerTumble =
            logic.Field("playerTumble").GetValue<PlayerTumble>();
        PhysGrabObject physGrabObject =
            logic.Field("physGrabObject").GetValue<PhysGrabObject>();

        if (!playerAvatar ||
            !playerTumble ||
            !physGrabObject)
            return false;

        // Created on the first tick so cooldown state exists before any flight.
        FlightState state = TimerStates.GetValue(
            __instance,
            static _ => new FlightState());

        UpdateCooldown(state);

        // When not tumbling, the flight is closed before RemainingTime is zeroed. AddFlightUsage
        // therefore sees the time still left, and every per-tumble flag is then reset for the next
        // tumble.
        if (!Traverse.Create(playerTumble)
                .Field("isTumbling")
                .GetValue<bool>())
        {
            EndFlight(state, false);
            state.HasUsedFlightThisTumble = false;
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

        float upgradeTumbleWings =
            Traverse.Create(playerAvatar)
                .Field("upgradeTumbleWings")
                .GetValue<float>();

        if (upgradeTumbleWings <= 0f)
            return false;

        bool upgradeTumbleWingsVisualsPink =
            Traverse.Create(playerAvatar)
                .Field("upgradeTumbleWingsVisualsPink")
                .GetValue<bool>();

        object playerGrabbing =
            Traverse.Create(physGrabObject)
                .Field("playerGrabbing")
                .GetValue();

        bool isBeingGrabbed = playerGrabbing is System.Collections.ICollection grabCollection
            && grabCollection.Count > 0;

        object activeZeroGravityAffect =
            Traverse.Create(playerAvatar)
                .Field("activeZeroGravityAffect")
                .GetValue();

        // Any of these conditions ends the flight, marks this tumble as used so it cannot restart,
        // and clears the recovery wait.
        bool flightBlocked =
            playerAvatar.isDisabled ||
            playerAvatar.deadSet ||
            upgradeTumbleWingsVisualsPink ||
            activeZeroGravityAffect != null;

        if (flightBlocked)
        {
            EndFlight(state, false);
            state.HasUsedFlightThisTumble = true;
            state.WaitingForForcedTumbleRecovery = false;
            state.ForcedTumbleRecoveryComplete = false;
            state.RemainingTime = 0f;
            return false;
        }

        // A tumble with no recorded origin counts as forced, the same as one recorded without
        // player input.
        bool hasManualTumbleOrigin =
            state.TumbleOriginRecorded &&
            state.WasManuallyInitiated;

        // With RequireManualTumble on, a forced tumble must first fully recover before activation.
        // Recovery means no stun time, no override time, no override flag and no one grabbing the
        // player. Until then, nothing below runs.
        if (Tumblewing.RequireManualTumble.Value &&
            !hasManualTumbleOrigin &&
            !state.HasUsedFlightThisTumble &&
            !state.ForcedTumbleRecoveryComplete)
        {
            if (!state.WaitingForForcedTumbleRecovery)
            {
                state.WaitingForForcedTumbleRecovery = true;

                Tumblewing.PluginLogger.LogInfo(
                    "Forced tumble detected. Waiting for the player to regain untumble control.");
            }

            float remainingStunTime =
                Traverse.Create(playerTumble)
                    .Field("tumbleStunTimer")
                    .GetValue<float>();

            float remainingOverrideTime =
                Traverse.Create(playerTumble)
                    .Field("tumbleOverrideTimer")
                    .GetValue<float>();

            bool tumbleOverride =
                Traverse.Create(playerTumble)
                    .Field("tumbleOverride")
                    .GetValue<bool>();

            // Once set, ForcedTumbleRecoveryComplete also makes ShouldPreventAutomaticUntumble
            // hold the tumble open for the rest of this tumble.
            bool recoveryComplete =
                remainingStunTime <= 0f &&
                remainingOverrideTime <= 0f &&
                !tumbleOverride &&
                !isBeingGrabbed;

            if (!recoveryComplete)
                return false;

            state.ForcedTumbleRecoveryComplete = true;
            state.WaitingForForcedTumbleRecovery = false;

            Tumblewing.PluginLogger.LogInfo(
                "Forced tumble recovery complete. Tumblewing activation is now available.");
        }

        // Being grabbed always ends an active flight. Before recovery it also uses up this
        // tumble's activation; after recovery, activation remains available once released.
        if (isBeingGrabbed)
        {
            EndFlight(state, false);

            if (!state.ForcedTumbleRecoveryComplete)
            {
                state.HasUsedFlightThisTumble = true;
                state.WaitingForForcedTumbleRecovery = false;
                state.RemainingTime = 0f;
            }

            return false;
        }

        bool allowGroundActivation =
            Tumblewing.AllowGroundTumbleActivation.Value;

        bool isGrounded =
            SemiFunc.OnGroundCheck(
                playerTumble.transform.position,
                1f,
                physGrabObject);

        // With ground activation disabled, flight can start only while airborne. A grounded,
        // crouching player cannot start it either, except after a forced-tumble recovery.
        bool canActivateOnThisSurface =
            allowGroundActivation || !isGrounded;

        if (isGrounded &&
            playerAvatar.isCrouching &&
            !state.ForcedTumbleRecoveryComplete)
        {
            canActivateOnThisSurface = false;
        }

        if (state.ForcedTumbleRecoveryComplete &&
            !state.HasUsedFlightThisTumble &&
            !state.ActivationDiagnosticsLogged)
        {
            state.ActivationDiagnosticsLogged = true;

            Tumblewing.PluginLogger.LogInfo(
                "[Activation Diagnostics] "
                + $"Grounded: {isGrounded}. "
                + $"Crouching: {playerAvatar.isCrouching}. "
                + $"Ground activation allowed: {allowGroundActivation}. "
                + $"Can activate: {canActivateOnThisSurface}. "
                + $"Already used: {state.HasUsedFlightThisTumble}. "
                + $"Recovery complete: {state.ForcedTumbleRecoveryComplete}.");
        }

        // One activation per tumble. A red-locked cooldown blocks it, but an orange cooldown still
        // in progress does not.
        if (!state.HasUsedFlightThisTumble &&
            canActivateOnThisSurface &&
            (!Tumblewing.EnableRecharge.Value ||
                !state.CooldownLocked))
        {
            state.HasUsedFlightThisTumble = true;
            state.FlightActive = true;

            // The duration grows by 5 s per wings level up to level 3: level 1 gives 5 s, level 2
            // gives 10 s, level 3 gives 15 s, and each level beyond adds another 5 s.
            state.TotalTime =
                5f +
                (5f * Mathf.Min(upgradeTumbleWings - 1f, 1f)) +
                (5f * Mathf.Max(upgradeTumbleWings - 2f, 0f));

            state.RemainingTime = state.TotalTime;
            state.CurrentFlightUsedTime = 0f;
            state.SpeedCapLogged = false;
            // Starting during a recharge scales the displayed bar by the recharge progress so far;
            // the timer itself still gets the full TotalTime.
            state.FlightStartProgress =
                state.CooldownRemaining > 0f
                    ? GetCooldownProgress(state)
                    : 1f;

            int activationLaunchLevel =
                GetLaunchUpgradeLevel(
                    playerAvatar,
                    playerTumble);

            float activationSpeedCap =
                10f +
                (activationLaunchLevel * SpeedPerLaunchLevel);

            float activationDriftForce =
                6f +
                (activationLaunchLevel * DriftForcePerLaunchLevel);

            Tumblewing.PluginLogger.LogInfo(
                $"Flight started: {state.RemainingTime:F1} seconds. "
                + $"Launch level: {activationLaunchLevel}. "
                + $"Flight speed cap: {activationSpeedCap:F1}. "
                + $"Steering force: {activationDriftForce:F1}. "
                + $"Manual tumble: {hasManualTumbleOrigin}. "
                + $"Grounded: {isGrounded}.");
        }

        if (!state.FlightActive)
            return false;

        // Never consumes more than what is left. Example: 0.015 s left with a 0.02 s step consumes
        // 0.015 and reaches 0.
        float flightTimeThisUpdate =
            Mathf.Min(
                Time.fixedDeltaTime,
                state.RemainingTime);

        state.RemainingTime -= flightTimeThisUpdate;
        state.CurrentFlightUsedTime += flightTimeThisUpdate;

        // Zeroing RemainingTime before EndFlight makes the recharge bar start from 0, and passing
        // true applies the red lockout.
        if (state.RemainingTime <= 0f)
        {
            state.RemainingTime = 0f;
            EndFlight(state, true);

            Tumblewing.PluginLogger.LogInfo(
                "Flight timer expired.");

            return false;
        }

        int launchUpgradeLevel =
            GetLaunchUpgradeLevel(
                playerAvatar,
                playerTumble);

        // Launch level 3 gives a steering acceleration of 8.4 and a speed cap of 13. The level is
        // read again each tick, so a change applies mid-flight.
        float driftForce =
            6f +
            (launchUpgradeLevel * DriftForcePerLaunchLevel);

        float flightSpeedCap =
            10f +
            (launchUpgradeLevel * SpeedPerLaunchLevel);

        // These overrides are reapplied on every active tick, each with a 0.1 argument.
        physGrabObject.OverrideZeroGravity(0.1f);

        physGrabObject.OverrideDrag(
            DriftDrag,
            0.1f);

        physGrabObject.OverrideAngularDrag(
            DriftAngularDrag,
            0.1f);

        Rigidbody rb =
            Traverse.Create(physGrabObject)
                .Field("rb")
                .GetValue<Rigidbody>();

        if (rb)
        {
            if (playerAvatar.localCamera)
            {
                Transform overrideTransform =
                    playerAvatar.localCamera.GetOverrideTransform();

                if (overrideTransform)
                {
                    Quaternion cameraRotation =
                        Quaternion.LookRotation(
                            overrideTransform.forward,
                            Vector3.up);

                    // Turns the body toward the camera's facing with world up kept upright,
                    // applied as an impulse each tick.
                    Vector3 correctiveTorque =
                        SemiFunc.PhysFollowRotation(
                            playerTumble.transform,
                            cameraRotation,
                            rb,
                            RotationFollowSpeed);

                    rb.AddTorque(
                        correctiveTorque,
                        ForceMode.Impulse);

                    Vector3 inputDirection =
                        playerAvatar.InputDirectionRaw;

                    if (inputDirection.sqrMagnitude >= 0.0001f)
                    {
                        Vector3 cameraMovementDirection =
                            (overrideTransform.forward * inputDirection.z) +
                            (overrideTransform.right * inputDirection.x);

                        // Only vectors longer than 1 are shortened. A diagonal input of (1, 0, 1)
                        // becomes unit length, while a partial stick input keeps its smaller size.
                        if (cameraMovementDirection.sqrMagnitude > 1f)
                            cameraMovementDirection.Normalize();

                        if (cameraMovementDirection.sqrMagnitude >= 0.0001f)
                        {
                            // Multiplying by mass makes the resulting acceleration equal
                            // driftForce regardless of the body's mass.
                            rb.AddForce(
                                cameraMovementDirection * driftForce * rb.mass,
                                ForceMode.Force);
                        }
                    }
                }
            }

            float previousSpeed = rb.velocity.magnitude;

            // Applied after the steering force, so the tick ends at or below the cap. Example: a
            // speed of 15 at a cap of 12 becomes 12, keeping its direction.
            rb.velocity = Vector3.ClampMagnitude(
                rb.velocity,
                flightSpeedCap);

            if (!state.SpeedCapLogged)
            {
                state.SpeedCapLogged = true;

                Tumblewing.PluginLogger.LogInfo(
                    $"Tumblewing speed cap: {flightSpeedCap:F1}. "
                    + $"Launch level: {launchUpgradeLevel}. "
                    + $"Steering force: {driftForce:F1}. "
                    + $"Current speed: {previousSpeed:F1}.");
            }
        }

        // Invoked on every active tick with false and 0.2 through reflection, since the method is
        // not called directly.
        Traverse.Create(playerAvatar)
            .Method("OverrideTumbleWings", false, 0.2f)
            .GetValue();

        return false;
    }

    /// <summary>
    /// Reports no flight for a missing avatar, missing logic, or logic that has no state entry yet.
    /// </summary>
    internal static bool IsFlightActive(
        PlayerAvatar avatar)
    {
        if (!avatar ||
            !avatar.upgradeTumbleWingsLogic)
            return false;

        return TimerStates.TryGetValue(
                   avatar.upgradeTumbleWingsLogic,
                   out FlightState state)
               && state.FlightActive;
    }

    /// <summary>
    /// True during flight and for the whole rest of a tumble that recovered from a forced start.
    /// TumbleWingsInputCompatibilityPatch uses it to decide whether to block untumble requests.
    /// </summary>
    internal static bool ShouldPreventAutomaticUntumble(
        PlayerAvatar avatar)
    {
        if (!avatar ||
            !avatar.upgradeTumbleWingsLogic)
            return false;

        if (!TimerStates.TryGetValue(
                avatar.upgradeTumbleWingsLogic,
                out FlightState state))
            return false;

        return state.FlightActive ||
               state.ForcedTumbleRecoveryComplete;
    }

    /// <summary>
    /// Fails when no flight is active, so the UI falls back to cooldown progress.
    /// </summary>
    internal static bool TryGetFlightProgress(
        ItemUpgradePlayerTumbleWingsLogic logic,
        out float progress)
    {
        progress = 0f;

        if (!logic ||
            !TimerStates.TryGetValue(
                logic,
                out FlightState state))
        {
            return false;
        }

        if (!state.FlightActive || state.TotalTime <= 0f)
            return false;

        // Example: FlightStartProgress 0.5 and 5 s left of 10 s gives 0.25.
        progress =
            Mathf.Clamp01(
                state.FlightStartProgress
                * (state.RemainingTime / state.TotalTime));

        return true;
    }

    /// <summary>
    /// Succeeds only while recharge is enabled and some cooldown remains. isLocked then tells the
    /// UI whether to draw red or orange.
    /// </summary>
    internal static bool TryGetCooldownProgress(
        ItemUpgradePlayerTumbleWingsLogic logic,
        out float progress,
        out bool isLocked)
    {
        progress = 0f;
        isLocked = false;

        if (!Tumblewing.EnableRecharge.Value ||
            !logic ||
            !TimerStates.TryGetValue(
                logic,
                out FlightState state))
        {
            return false;
        }

        if (state.CooldownRemaining <= 0f ||
            state.CooldownAddedTotal <= 0f)
            return false;

        progress = GetCooldownProgress(state);
        isLocked = state.CooldownLocked;

        return true;
    }
}

/// <summary>
/// Acts only for the local PlayerAvatar.instance while it is tumbling. Bar width equals the
/// remaining fraction, for example 5 s left of 20 s gives 0.25. With no flight active, the bar
/// shows the cooldown progress instead: red while locked, orange otherwise.
/// </summary>
[HarmonyPatch(typeof(TumbleWingsUI), "Update")]
internal static class TumbleWingsUIPatch
{
    private static readonly Color OrangeBarColor = new(1f, 0.5f, 0f);

    [HarmonyPostfix]
    private static void Postfix(TumbleWingsUI __instance)
    {
        PlayerAvatar avatar = PlayerAvatar.instance;
        // Leaves the original Update's result alone when the local player is not tumbling or is
        // disabled.
        if (!avatar || !avatar.isTumbling || avatar.isDisabled)
        {
            return;
        }

        ItemUpgradePlayerTumbleWingsLogic logic = avatar.upgradeTumbleWingsLogic;
        if (!logic || !__instance.imageBar)
        {
            return;
        }

        // Flight progress takes priority; cooldown progress is used only when no flight is active,
        // and with neither available the bar is left as the original set it.
        if (TumbleWingsFlightPatch.TryGetFlightProgress(logic, out float progress))
        {
            __instance.imageBar.color = Color.white;
        }
        else if (TumbleWingsFlightPatch.TryGetCooldownProgress(logic, out progress, out bool isLocked))
        {
            __instance.imageBar.color = isLocked ? Color.red : OrangeBarColor;
        }
        else
        {
            return;
        }

        // Shows the bar through reflection before resizing it.
        Traverse.Create(__instance).Method("Show").GetValue();
        Vector3 barScale = __instance.imageBar.rectTransform.localScale;
        // Only the x scale changes, so the bar shrinks horizontally while its height stays the
        // same.
        barScale.x = progress;
        __instance.imageBar.rectTransform.localScale = barScale;
    }
}

/// <summary>
/// For the start of a manual tumble by a player with wings, it hides the launch upgrade from
/// TumbleSet by setting tumbleLaunch to 0, then restores it afterwards. It also records each
/// tumble's origin.
/// </summary>
[HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet))]
internal static class TumbleWingsLaunchBoostPatch
{
    private sealed class LaunchPatchState
    {
        public bool ShouldRestore;
        public int CachedLaunchLevel;
    }

    [HarmonyPrefix]
    private static void Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput, out LaunchPatchState __state)
    {
        // Always allocated, so the postfix never receives a null state.
        __state = new LaunchPatchState();
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !_isTumbling)
        {
            return;
        }

        PlayerAvatar avatar = __instance.playerAvatar;
        if (!avatar)
        {
            return;
        }

        Traverse tumbleTraverse = Traverse.Create(__instance);
        bool wasTumbling = tumbleTraverse.Field("isTumbling").GetValue<bool>();

        // Recorded only on a real start, so repeated start requests during a tumble do not
        // overwrite the origin.
        if (!wasTumbling)
        {
            TumbleWingsFlightPatch.RecordTumbleStart(
                __instance,
                _playerInput);
        }

        if (!_playerInput)
        {
            return;
        }

        float baseTumbleWings = Traverse.Create(avatar).Field("upgradeTumbleWings").GetValue<float>();
        // Restarting a tumble that is already running keeps its launch level.
        if (baseTumbleWings <= 0f || wasTumbling)
        {
            return;
        }

        __state.ShouldRestore = true;
        __state.CachedLaunchLevel = tumbleTraverse.Field("tumbleLaunch").GetValue<int>();
        // The original TumbleSet runs with level 0. The cached value goes back in the postfix, so
        // code outside TumbleSet still sees the real level.
        tumbleTraverse.Field("tumbleLaunch").SetValue(0);
    }

    [HarmonyPostfix]
    private static void Postfix(PlayerTumble __instance, LaunchPatchState __state)
    {
        if (!__state.ShouldRestore)
        {
            return;
        }

        // Restores the level saved by the prefix, right after the original TumbleSet returns.
        Traverse.Create(__instance).Field("tumbleLaunch").SetValue(__state.CachedLaunchLevel);
    }
}

/// <summary>
/// Decides whether a player-input untumble request from the local avatar reaches the original
/// TumbleRequest while Tumblewing protection is active.
/// </summary>
[HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequest))]
internal static class TumbleWingsInputCompatibilityPatch
{
    private static bool hasLoggedSuppression;
    private static bool hasLoggedManualInput;
    private static bool hasLoggedInactiveState;

    [HarmonyPrefix]
    private static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
    {
        // Start requests and non-input stop requests always pass through unchanged.
        if (_isTumbling || !_playerInput)
        {
            return true;
        }

        PlayerAvatar avatar = __instance.playerAvatar;
        // Only the local player's requests are filtered.
        if (!avatar || !avatar.isLocal)
        {
            return true;
        }

        // Logs once per session when protection is inactive and the request goes through.
        bool protectedByTumblewing =
            TumbleWingsFlightPatch.ShouldPreventAutomaticUntumble(avatar);

        if (!protectedByTumblewing)
        {
            if (!hasLoggedInactiveState)
            {
                hasLoggedInactiveState = true;
                Tumblewing.PluginLogger.LogInfo(
                    "Untumble request allowed: Tumblewing protection is inactive.");
            }

            return true;
        }

        // The press must be detected in the same frame as the request, otherwise the request is
        // blocked below.
        bool manualJump = SemiFunc.InputDown(InputKey.Jump);
        bool manualUntumble = SemiFunc.InputDown(InputKey.Tumble);

        if (manualJump || manualUntumble)
        {
            if (!hasLoggedManualInput)
            {
                hasLoggedManualInput = true;
                Tumblewing.PluginLogger.LogInfo(
                    "Manual untumble input detected. " +
                    $"Jump: {manualJump}. " +
                    $"Tumble: {manualUntumble}.");
            }

            return true;
        }

        // During the flight and the post-flight control window, only Jump and the
        // dedicated tumble control may end the tumble.

        if (!hasLoggedSuppression)
        {
            hasLoggedSuppression = true;
            Tumblewing.PluginLogger.LogInfo(
                "Tumblewing blocked movement-based automatic untumbling.");
        }

        // Returning false skips the original TumbleRequest, so the player keeps tumbling.
        return false;
    }
}
