/*
 * Hooks game methods so that bodies carrying an ArcadeActor component are treated specially by the
 * world. Install attaches each hook and Uninstall detaches the same set, so the two must be called
 * as a pair. Arcade actors count as inside holdout zones and join their team's gold siphon
 * targets. They are left out of enemy searches and AI targeting, cannot be healed, and cannot
 * start an idle teleporter until they have fought enough. The small static helpers at the end rank
 * enemies and scale transition timing.
 */
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EntertainmentPack;

static class WorldPresence
{
    /// <summary>
    /// Read by reflection because the property may be non-public. When it is missing this is null,
    /// and SiphonTargets then adds nothing.
    /// </summary>
    static readonly PropertyInfo siphonTeam =
        typeof(GoldSiphonNearbyBodyController).GetProperty("siphonTeamIndex",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    /// <summary>
    /// Set only when GetSiphonTargets is found. Uninstall disposes it and resets it to null.
    /// </summary>
    static Hook siphonHook;

    internal static void Install()
    {
        On.RoR2.TeleporterInteraction.OnInteractionBegin += StartTeleporter;
        On.RoR2.HoldoutZoneController.IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody += InRadius;
        var search = typeof(GoldSiphonNearbyBodyController).GetMethod("GetSiphonTargets",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (search != null)
            siphonHook = new Hook(search, (Action<Action<GoldSiphonNearbyBodyController, List<CharacterBody>>, GoldSiphonNearbyBodyController, List<CharacterBody>>)SiphonTargets);
        On.RoR2.BullseyeSearch.GetResults += Search;
        On.RoR2.CharacterAI.BaseAI.UpdateTargets += Targets;
        On.RoR2.CharacterAI.BaseAI.OnBodyDamaged += Damaged;
        On.RoR2.HealthComponent.Heal += Heal;
    }

    internal static void Uninstall()
    {
        On.RoR2.TeleporterInteraction.OnInteractionBegin -= StartTeleporter;
        On.RoR2.HoldoutZoneController.IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody -= InRadius;
        siphonHook?.Dispose();
        siphonHook = null;
        On.RoR2.BullseyeSearch.GetResults -= Search;
        On.RoR2.CharacterAI.BaseAI.UpdateTargets -= Targets;
        On.RoR2.CharacterAI.BaseAI.OnBodyDamaged -= Damaged;
        On.RoR2.HealthComponent.Heal -= Heal;
    }

    static void StartTeleporter(On.RoR2.TeleporterInteraction.orig_OnInteractionBegin orig,
        TeleporterInteraction teleporter, Interactor activator)
    {
        var actor = activator ? activator.GetComponent<ArcadeActor>() : null;
        // An arcade actor's use of an idle teleporter is swallowed until
        // ArcadeProgress.StageFights reaches FightProgress.Required. Other activators, and
        // teleporters already past idle, go through normally.
        if (actor && teleporter.isIdle && ArcadeProgress.StageFights(actor) < FightProgress.Required)
            return;
        orig(teleporter, activator);
    }

    static bool InRadius(On.RoR2.HoldoutZoneController.orig_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody orig,
        HoldoutZoneController zone, Vector3 center, float radiusSquared, CharacterBody body)
    {
        // A live arcade actor counts as inside the zone wherever it stands, so the distance check
        // is skipped for it.
        if (body && body.healthComponent && body.healthComponent.alive && body.GetComponent<ArcadeActor>())
            return true;
        return orig(zone, center, radiusSquared, body);
    }

    static void SiphonTargets(Action<GoldSiphonNearbyBodyController, List<CharacterBody>> orig,
        GoldSiphonNearbyBodyController self, List<CharacterBody> targets)
    {
        orig(self, targets);
        foreach (var body in CharacterBody.readOnlyInstancesList)
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive || !body.GetComponent<ArcadeActor>() || !body.teamComponent)
                continue;
            // If the property is absent or yields no TeamIndex, the pattern match fails and the
            // body is skipped.
            var team = siphonTeam?.GetValue(self);
            if (team is TeamIndex index && body.teamComponent.teamIndex == index && !targets.Contains(body))
                targets.Add(body);
        }
    }

    /// <summary>
    /// This is a lazy iterator, so filtering happens as the caller enumerates. A box is dropped
    /// only when it belongs to an arcade actor that is an enemy of the viewer's team. Boxes with a
    /// missing body, viewer or team pass through.
    /// </summary>
    static IEnumerable<HurtBox> Search(On.RoR2.BullseyeSearch.orig_GetResults orig, BullseyeSearch search)
    {
        foreach (var box in orig(search))
        {
            var body = box && box.healthComponent ? box.healthComponent.body : null;
            if (!body || !body.GetComponent<ArcadeActor>() || !search.viewer || !body.teamComponent ||
                !search.viewer.teamComponent || !TeamManager.IsTeamEnemy(search.viewer.teamComponent.teamIndex, body.teamComponent.teamIndex))
                yield return box;
        }
    }

    static void Targets(On.RoR2.CharacterAI.BaseAI.orig_UpdateTargets orig, RoR2.CharacterAI.BaseAI ai)
    {
        // Clearing before and after the original keeps an arcade actor from being carried into the
        // update as the current enemy, or from being left there after it.
        ClearCursorTarget(ai);
        orig(ai);
        ClearCursorTarget(ai);
    }

    static void Damaged(On.RoR2.CharacterAI.BaseAI.orig_OnBodyDamaged orig,
        RoR2.CharacterAI.BaseAI ai, DamageReport report)
    {
        // The original may pick the attacker as the target, so the check runs afterwards.
        orig(ai, report);
        ClearCursorTarget(ai);
    }

    static void ClearCursorTarget(RoR2.CharacterAI.BaseAI ai)
    {
        var target = ai.currentEnemy;
        if (target != null && target.gameObject && target.gameObject.GetComponent<ArcadeActor>())
            target.Reset();
    }

    /// <summary>
    /// Returns true when no other player master has a live body. The actor's own master and
    /// controllers without a master are skipped.
    /// </summary>
    internal static bool Alone(ArcadeActor actor)
    {
        foreach (var controller in PlayerCharacterMasterController.instances)
        {
            if (!controller.master || controller.master == actor.Body.master) continue;
            var body = controller.master.GetBody();
            if (body && body.healthComponent && body.healthComponent.alive)
                return false;
        }
        return true;
    }

    internal static void LockBossHealing(CharacterBody boss)
    {
        // The marker goes on the master when there is one, which Heal also checks; otherwise it
        // goes on the body object.
        GameObject owner = boss.master ? boss.master.gameObject : boss.gameObject;
        if (!owner.GetComponent<BossHealingLock>()) owner.AddComponent<BossHealingLock>();
        if (!boss.HasBuff(RoR2Content.Buffs.HealingDisabled)) boss.AddBuff(RoR2Content.Buffs.HealingDisabled);
    }

    static float Heal(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent health, float amount, RoR2.ProcChainMask mask, bool nonRegen)
    {
        var body = health.body;
        // Returns 0 for arcade actors and locked bosses, so they gain no health whatever amount is
        // asked.
        if (body && (body.GetComponent<ArcadeActor>() || body.GetComponent<BossHealingLock>() ||
            (body.master && body.master.GetComponent<BossHealingLock>())))
            return 0f;
        return orig(health, amount, mask, nonRegen);
    }

    internal static bool ActiveVoidSeed()
    {
        // Scans every EntityStateMachine in the scene on each call.
        foreach (var machine in UnityEngine.Object.FindObjectsOfType<EntityStateMachine>())
            if (machine && machine.state is EntityStates.VoidCamp.Idle)
                return true;
        return false;
    }
}

sealed class BossHealingLock : MonoBehaviour { }

public static class WorldRules
{
    /// <summary>
    /// The first matching rule wins: boss 4, void monster with an active seed 3, healing elite 2,
    /// elite 1, otherwise 0. For example, a void elite with no active seed gets 1.
    /// </summary>
    public static int EnemyPriority(bool boss, bool voidMonster, bool activeSeed, bool healingElite, bool elite)
    {
        if (boss) return 4;
        if (voidMonster && activeSeed) return 3;
        if (healingElite) return 2;
        return elite ? 1 : 0;
    }

    public static bool PreviewFinished(float elapsed, bool fastForward = false)
    {
        // For example, an elapsed value of 0.4 is unfinished unless fast forward is on.
        return fastForward || elapsed >= 0.5f;
    }
}

public static class TransitionTiming
{
    public static bool IsTransition(ArcadePhase phase)
    {
        return phase == ArcadePhase.Ready || phase == ArcadePhase.Pan ||
            phase == ArcadePhase.Prompt || phase == ArcadePhase.Reveal ||
            phase == ArcadePhase.Won || phase == ArcadePhase.Lost ||
            phase == ArcadePhase.Interlude;
    }

    public static float Scale(ArcadePhase phase, bool fastForward)
    {
        // Fast forward quarters only transition phases: Pan gives 0.25, while Playing stays at 1.
        return fastForward && IsTransition(phase) ? 0.25f : 1f;
    }
}
