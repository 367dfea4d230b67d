/*
 * Lets an arcade actor start scene objects that gate progress without walking into them:
 * all-player triggers, multi-body triggers, the Meridian event trigger, and trigger volumes whose
 * persistent callbacks reach a state machine, a scripted encounter or a method that ProgressRules
 * approves. List and Choose attach a ProgressZoneOffer interactable to each ready source.
 * Accepting an offer records the source in the actor's progress, moves the actor to the volume's
 * center and hands the actor's collider to the source as if it had entered. The FixedUpdate hooks
 * then put accepted actors' colliders into the triggers' private queues on every server tick. The
 * entered set, reset whenever the active scene changes, keeps a plain volume from being offered
 * again once a player has entered it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace EntertainmentPack
{
    // Completes a dormant checkpoint or event after an owned body enters its volume.
    internal static class ProgressZones
    {
        /// <summary>
        /// Private members are read through reflection. A lookup that fails leaves the field null,
        /// and every use goes through ?., so a missing member makes Ready report false, makes
        /// Supply enqueue nothing and skips the Meridian call, rather than throwing.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        static readonly FieldInfo allQueue = typeof(AllPlayersTrigger).GetField("collisionQueueServer", Flags);
        static readonly FieldInfo allActive = typeof(AllPlayersTrigger).GetField("triggerActiveServer", Flags);
        static readonly FieldInfo multiQueue = typeof(MultiBodyTrigger).GetField("collisionsQueue", Flags);
        static readonly FieldInfo multiBodies = typeof(MultiBodyTrigger).GetField("encounteredBodies", Flags);
        static readonly FieldInfo multiAll = typeof(MultiBodyTrigger).GetField("allCandidatesPreviouslyTriggering", Flags);
        static readonly FieldInfo meridianStarted = typeof(MeridianEventTriggerInteraction).GetField("isTriggered", Flags);
        static readonly MethodInfo meridianEnter = typeof(MeridianEventTriggerInteraction).GetMethod("OnTriggerEnter", Flags);
        /// <summary>
        /// Instance IDs of plain trigger volumes that were entered in the current scene, either by
        /// a player-controlled body (the Entered hook) or through Accept.
        /// </summary>
        static readonly HashSet<int> entered = new HashSet<int>();
        /// <summary>
        /// Handle of the scene that the entered set belongs to. It starts at -1 and is reset to -1,
        /// so the next CheckScene adopts the active scene.
        /// </summary>
        static int scene = -1;

        internal static void Install()
        {
            On.RoR2.AllPlayersTrigger.FixedUpdate += AllTick;
            On.RoR2.MultiBodyTrigger.FixedUpdate += MultiTick;
            On.RoR2.OnTriggerEvent.OnTriggerEnter += Entered;
        }

        internal static void Uninstall()
        {
            On.RoR2.AllPlayersTrigger.FixedUpdate -= AllTick;
            On.RoR2.MultiBodyTrigger.FixedUpdate -= MultiTick;
            On.RoR2.OnTriggerEvent.OnTriggerEnter -= Entered;
            entered.Clear();
            scene = -1;
        }

        /// <summary>
        /// Runs before each lookup and record of entered, so IDs from the previous scene are
        /// dropped before they can hide or mark volumes in the new one.
        /// </summary>
        static void CheckScene()
        {
            int active = SceneManager.GetActiveScene().handle;
            if (scene == active)
                return;
            scene = active;
            entered.Clear();
        }

        /// <summary>
        /// Counts only persistent (serialized) listeners. Listeners added at runtime with
        /// AddListener do not show up in GetPersistentEventCount, so an event wired only in code
        /// counts as having no callback.
        /// </summary>
        static bool HasCallback(UnityEventBase callback) => callback != null && callback.GetPersistentEventCount() > 0;

        /// <summary>
        /// A null event, or one with no persistent listeners, gives false. Any listener whose
        /// target is an EntityStateMachine or ScriptedCombatEncounter counts at once. Other targets
        /// count when ProgressRules accepts their type name and method name. The `target
        /// &amp;&amp;` check skips listeners whose target is missing or destroyed.
        /// </summary>
        static bool ProgressCallback(UnityEventBase callback)
        {
            if (callback == null)
                return false;
            for (int i = 0; i < callback.GetPersistentEventCount(); ++i)
            {
                UnityEngine.Object target = callback.GetPersistentTarget(i);
                if (target is EntityStateMachine || target is ScriptedCombatEncounter)
                    return true;
                if (target && ProgressRules.IsProgressCallback(target.GetType().Name, callback.GetPersistentMethodName(i)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Decides only whether a component is eligible by its type and callbacks. Whether it can
        /// still fire is left to Ready.
        /// </summary>
        internal static bool IsSource(MonoBehaviour source)
        {
            if (source is AllPlayersTrigger || source is MultiBodyTrigger || source is MeridianEventTriggerInteraction)
                return true;
            var volume = source as OnTriggerEvent;
            return volume != null && ProgressCallback(volume.onTriggerEnter);
        }

        /// <summary>
        /// Returns the first enabled trigger collider on the source's own GameObject. A source with
        /// only solid colliders, or with none, gets null: Ready rejects it, and Center falls back
        /// to the transform.
        /// </summary>
        static Collider Volume(MonoBehaviour source)
        {
            foreach (Collider collider in source.GetComponents<Collider>())
                if (collider && collider.enabled && collider.isTrigger)
                    return collider;
            return null;
        }

        /// <summary>
        /// Rules by type. An AllPlayersTrigger needs an onTriggerStart listener and
        /// triggerActiveServer false. A MultiBodyTrigger with first or any listeners is ready only
        /// while no body has been encountered. One wired only to onAllQualifyingBodiesEnter stays
        /// ready until allCandidatesPreviouslyTriggering turns true. A Meridian trigger is ready
        /// while isTriggered is false. A plain volume is ready while it has a progress callback and
        /// is not in entered. A field that cannot be read as a bool gives false.
        /// </summary>
        internal static bool Ready(MonoBehaviour source)
        {
            CheckScene();
            if (!source || !source.isActiveAndEnabled || !Volume(source))
                return false;
            var all = source as AllPlayersTrigger;
            if (all != null)
            {
                if (!HasCallback(all.onTriggerStart))
                    return false;
                object b = allActive?.GetValue(all);
                return b is bool && !(bool)b;
            }
            var multi = source as MultiBodyTrigger;
            if (multi != null)
            {
                if (!HasCallback(multi.onFirstQualifyingBodyEnter) && !HasCallback(multi.onAnyQualifyingBodyEnter))
                {
                    if (!HasCallback(multi.onAllQualifyingBodiesEnter))
                        return false;
                    object b = multiAll?.GetValue(multi);
                    return b is bool && !(bool)b;
                }
                var bodies = multiBodies?.GetValue(multi) as IList;
                return bodies != null && bodies.Count == 0;
            }
            if (source is MeridianEventTriggerInteraction)
            {
                object b = meridianStarted?.GetValue(source);
                return b is bool && !(bool)b;
            }
            var volume = source as OnTriggerEvent;
            return volume != null && ProgressCallback(volume.onTriggerEnter) && !entered.Contains(source.GetInstanceID());
        }

        /// <summary>
        /// Scans every MonoBehaviour in the scene on each call. An existing ProgressZoneOffer on
        /// the GameObject is reused, so repeated calls do not stack components, and its Source is
        /// rewritten each time.
        /// </summary>
        internal static List<ProgressZoneOffer> List(ArcadeActor actor)
        {
            CheckScene();
            var offers = new List<ProgressZoneOffer>();
            foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (!IsSource(behaviour) || !Ready(behaviour) || ArcadeProgress.For(actor).Progress.Accepted(behaviour.GetInstanceID()))
                    continue;
                ProgressZoneOffer offer = behaviour.GetComponent<ProgressZoneOffer>();
                if (!offer)
                    offer = behaviour.gameObject.AddComponent<ProgressZoneOffer>();
                offer.Source = behaviour;
                offers.Add(offer);
            }
            return offers;
        }

        // Uses the actor's visit stream.
        internal static MonoBehaviour Choose(ArcadeActor actor)
        {
            CheckScene();
            // Keyed by instance ID because Pick chooses among IDs. An ID that Pick returns but
            // that is not among the collected keys ends the call with null. The value returned is
            // the offer component, not the source itself.
            var sources = new Dictionary<int, MonoBehaviour>();
            foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                if (IsSource(behaviour) && Ready(behaviour) && !ArcadeProgress.For(actor).Progress.Accepted(behaviour.GetInstanceID()))
                    sources[behaviour.GetInstanceID()] = behaviour;
            var schedule = ArcadeProgress.For(actor);
            int[] ids = new int[sources.Count];
            sources.Keys.CopyTo(ids, 0);
            int pick = schedule.ProgressVisits.Pick(ids, schedule.Random, true);
            if (!sources.TryGetValue(pick, out MonoBehaviour source))
                return null;
            ProgressZoneOffer offer = source.GetComponent<ProgressZoneOffer>();
            if (!offer)
                offer = source.gameObject.AddComponent<ProgressZoneOffer>();
            offer.Source = source;
            return offer;
        }

        /// <summary>
        /// Uses the center of the trigger collider's bounds, so an actor is moved into the volume
        /// even when the volume is offset from its transform.
        /// </summary>
        internal static Vector3 Center(MonoBehaviour source)
        {
            Collider volume = Volume(source);
            return volume ? volume.bounds.center : source.transform.position;
        }

        internal static string Title(MonoBehaviour source)
        {
            // Example: a GameObject named "Gate(Clone)" gives "Gate"; in a scene named "moon2" the
            // title becomes "Commencement: Gate". Meridian sources always get the fixed label.
            string name = source.gameObject.name.Replace("(Clone)", "");
            if (source is MeridianEventTriggerInteraction)
                return "Prime Meridian event";
            return SceneManager.GetActiveScene().name.StartsWith("moon", StringComparison.OrdinalIgnoreCase) ? "Commencement: " + name : name;
        }

        /// <summary>
        /// Does nothing off the server, for a dead body, a source that is no longer ready or a body
        /// without a collider. The progress record comes before any movement, so a refused Accept
        /// leaves the actor and the source untouched. Queued colliders are handled by the trigger's
        /// own next FixedUpdate. Meridian gets its OnTriggerEnter called directly. Accept ends by
        /// flagging the actor for UNet resynchronisation.
        /// </summary>
        internal static bool Accept(ArcadeActor actor, MonoBehaviour source)
        {
            if (!NetworkServer.active || !actor.Body.healthComponent.alive || !Ready(source))
                return false;
            Collider collider = actor.Body.GetComponent<Collider>();
            if (!collider)
                return false;
            if (!ArcadeProgress.For(actor).Progress.Accept(source.GetInstanceID()))
                return false;
            actor.MoveWorld(Center(source));
            var all = source as AllPlayersTrigger;
            if (all != null)
                Supply(allQueue, all, collider);
            else
            {
                var multi = source as MultiBodyTrigger;
                if (multi != null)
                    Supply(multiQueue, multi, collider);
                else if (source is MeridianEventTriggerInteraction)
                    meridianEnter?.Invoke(source, new object[] { collider });
                else if (source is OnTriggerEvent volume)
                {
                    // The ID is recorded before the callback runs, so the volume stops being ready
                    // even if the callback throws. Invoking onTriggerEnter directly does not pass
                    // through the Entered hook.
                    entered.Add(source.GetInstanceID());
                    volume.onTriggerEnter?.Invoke(collider);
                }
            }
            actor.SetDirtyBit(1u);
            return true;
        }

        /// <summary>
        /// Enqueues only when the field is present and holds a Queue&lt;Collider&gt;. In any other
        /// case the call does nothing.
        /// </summary>
        static void Supply(FieldInfo field, MonoBehaviour source, Collider collider)
        {
            if (field?.GetValue(source) is Queue<Collider> queue)
                queue.Enqueue(collider);
        }

        /// <summary>
        /// Runs on every tick of the trigger on the server. It enqueues the collider of each living
        /// body that has an ArcadeActor and has accepted this source, so the trigger keeps seeing
        /// accepted actors after they leave the volume.
        /// </summary>
        static void SupplyAccepted(FieldInfo field, MonoBehaviour source)
        {
            if (!NetworkServer.active)
                return;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                ArcadeActor actor = body.GetComponent<ArcadeActor>();
                if (!actor || !body.healthComponent || !body.healthComponent.alive || !ArcadeProgress.For(actor).Progress.Accepted(source.GetInstanceID()))
                    continue;
                Collider collider = body.GetComponent<Collider>();
                if (collider)
                    Supply(field, source, collider);
            }
        }

        /// <summary>
        /// Feeding happens before orig, so the injected colliders are handled in this same
        /// FixedUpdate.
        /// </summary>
        static void AllTick(On.RoR2.AllPlayersTrigger.orig_FixedUpdate orig, AllPlayersTrigger self)
        {
            SupplyAccepted(allQueue, self);
            orig(self);
        }

        static void MultiTick(On.RoR2.MultiBodyTrigger.orig_FixedUpdate orig, MultiBodyTrigger self)
        {
            SupplyAccepted(multiQueue, self);
            orig(self);
        }

        /// <summary>
        /// On the server, records a player-controlled body's entry into an eligible plain volume.
        /// CheckScene runs first, so the record is not wiped by a later scene check in the same
        /// scene.
        /// </summary>
        static void Entered(On.RoR2.OnTriggerEvent.orig_OnTriggerEnter orig, OnTriggerEvent self, Collider collider)
        {
            CharacterBody body = collider ? collider.GetComponent<CharacterBody>() : null;
            if (NetworkServer.active && body && body.isPlayerControlled && IsSource(self))
            {
                CheckScene();
                entered.Add(self.GetInstanceID());
            }
            orig(self, collider);
        }
    }

    /// <summary>
    /// Interactable placed on the source's GameObject, with Source filled in by List or Choose. It
    /// ignores the spherecast and is hidden from the scanner and from proximity highlighting, so it
    /// does not rely on the usual line-of-sight targeting or on being seen.
    /// </summary>
    internal sealed class ProgressZoneOffer : MonoBehaviour, IInteractable
    {
        internal MonoBehaviour Source;
        public string GetContextString(Interactor activator) { return "Enter this event area?"; }
        public Interactability GetInteractability(Interactor activator)
        {
            // Available only to an activator that has an ArcadeActor whose body has a collider,
            // while the source is ready and not yet accepted by that actor. Otherwise the offer
            // shows as disabled.
            ArcadeActor actor = activator ? activator.GetComponent<ArcadeActor>() : null;
            return actor && actor.Body.GetComponent<Collider>() && ProgressZones.Ready(Source) && !ArcadeProgress.For(actor).Progress.Accepted(Source.GetInstanceID())
                ? Interactability.Available : Interactability.Disabled;
        }
        public void OnInteractionBegin(Interactor activator)
        {
            // The result of Accept is ignored. Accept repeats the server, alive and readiness
            // checks itself.
            ArcadeActor actor = activator.GetComponent<ArcadeActor>();
            if (actor)
                ProgressZones.Accept(actor, Source);
        }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) { return true; }
        public bool ShouldShowOnScanner() { return false; }
        public bool ShouldProximityHighlight() { return false; }
        public int GetInteractablePriority(Interactor activator) { return 0; }
        public bool ShouldSpawnLesserInteractionRewards(Interactor activator) { return false; }
    }
}
