/*
 * Sends item rewards straight to an arcade actor instead of leaving them on the ground. InScope
 * sets a static current actor for the length of a vanilla call. The chest, roulette, shop, shrine
 * and picker hooks use it to name the recipient. The droplet hook then creates the pickup in
 * place, and the creation hook at once has the recipient's Interactor collect it. Purchases record
 * which actor bought which object, so drops that come later can still find the buyer, and Tick
 * prunes those records. Boss rewards take a snapshot of player masters and hand each droplet in
 * turn to one of them through BossRewardRules. RunDifficulty reads the difficulty tier, the mode
 * and difficulty-scaled chest costs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntertainmentPack
{
    internal static class RewardDelivery
    {
        /// <summary>
        /// Maps a purchased object's GameObject to the actor that last bought it while the object
        /// was available. A later purchase by a non-actor removes the entry.
        /// </summary>
        static readonly Dictionary<GameObject, ArcadeActor> owners = new Dictionary<GameObject, ArcadeActor>();
        /// <summary>
        /// Actor that drops created inside the current scope go to. Null means vanilla behaviour.
        /// </summary>
        static ArcadeActor current;
        /// <summary>
        /// EjectPickupServer is non-public, so it is hooked by hand with a MonoMod Hook. If the
        /// method is not found, no hook is made and roulette drops get no owner scope.
        /// </summary>
        static Hook rouletteDropHook;

        internal static void Install()
        {
            MethodInfo roulette = typeof(RouletteChestController).GetMethod("EjectPickupServer", BindingFlags.Instance | BindingFlags.NonPublic);
            if (roulette != null)
                rouletteDropHook = new Hook(roulette, new Action<Action<RouletteChestController, UniquePickup>, RouletteChestController, UniquePickup>(RouletteDrop));
            On.RoR2.BossGroup.DropRewards += BossRewards;
            On.RoR2.GenericPickupController.CreatePickup += Created;
            On.RoR2.PurchaseInteraction.OnInteractionBegin += Purchase;
            On.RoR2.ChestBehavior.ItemDrop += ChestDrop;
            On.RoR2.OptionChestBehavior.ItemDrop += OptionDrop;
            On.RoR2.ShopTerminalBehavior.DropPickup_bool += ShopDrop;
            On.RoR2.ShrineChanceBehavior.AddShrineStack += ShrineDrop;
            On.RoR2.PickupPickerController.CreatePickup_UniquePickup += ChoiceDrop;
            On.RoR2.PickupDropletController.CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 += Drop;
        }

        internal static void Uninstall()
        {
            rouletteDropHook?.Dispose();
            rouletteDropHook = null;
            On.RoR2.BossGroup.DropRewards -= BossRewards;
            On.RoR2.GenericPickupController.CreatePickup -= Created;
            On.RoR2.PurchaseInteraction.OnInteractionBegin -= Purchase;
            On.RoR2.ChestBehavior.ItemDrop -= ChestDrop;
            On.RoR2.OptionChestBehavior.ItemDrop -= OptionDrop;
            On.RoR2.ShopTerminalBehavior.DropPickup_bool -= ShopDrop;
            On.RoR2.ShrineChanceBehavior.AddShrineStack -= ShrineDrop;
            On.RoR2.PickupPickerController.CreatePickup_UniquePickup -= ChoiceDrop;
            On.RoR2.PickupDropletController.CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 -= Drop;
            owners.Clear();
            current = null;
            bossRecipients = null;
            bossDropIndex = 0;
        }

        /// <summary>
        /// Non-null only while BossRewards runs. Drop reads it to rotate boss droplets among
        /// recipients.
        /// </summary>
        static CharacterMaster[] bossRecipients;
        static int bossDropIndex;

        /// <summary>
        /// The previous recipients and index are saved and restored in finally, so nested or
        /// failing calls leave the earlier state intact. The vanilla call runs with current set to
        /// null, so Created does not auto-collect boss pickups for whichever actor happened to be
        /// in scope. Only GiveBossItem opens an actor scope again.
        /// </summary>
        static void BossRewards(On.RoR2.BossGroup.orig_DropRewards orig, BossGroup self)
        {
            if (!NetworkServer.active)
            {
                orig(self);
                return;
            }
            CharacterMaster[] previousRecipients = bossRecipients;
            int previousIndex = bossDropIndex;
            SnapshotBossRecipients();
            bossDropIndex = 0;
            try { InScope(null, () => orig(self)); }
            finally
            {
                bossRecipients = previousRecipients;
                bossDropIndex = previousIndex;
            }
        }

        /// <summary>
        /// Order follows PlayerCharacterMasterController.instances. An entry may hold a null
        /// master, which GiveBossItem then rejects.
        /// </summary>
        static void SnapshotBossRecipients()
        {
            var masters = PlayerCharacterMasterController.instances;
            bossRecipients = new CharacterMaster[masters.Count];
            for (int index = 0; index < masters.Count; ++index)
                bossRecipients[index] = masters[index].master;
        }

        // Without a live body the item goes straight into the inventory; picker and command drops stay vanilla.
        static bool GiveBossItem(CharacterMaster master, GenericPickupController.CreatePickupInfo info)
        {
            // A false result sends the droplet back to vanilla. This happens when the master's
            // body prefab has no ArcadeActor.
            if (!master || !master.inventory || !master.bodyPrefab || !master.bodyPrefab.GetComponent<ArcadeActor>())
                return false;
            if (info.pickerOptions != null && info.pickerOptions.Length > 0
                || info.artifactFlag != GenericPickupController.PickupArtifactFlag.NONE
                || RoR2.Artifacts.CommandArtifactManager.IsCommandArtifactEnabled)
                return false;
            CharacterBody body = master.GetBody();
            ArcadeActor actor = body ? body.GetComponent<ArcadeActor>() : null;
            // With a living actor body, the pickup is created inside that actor's scope, so
            // Created collects it at once. Otherwise only item pickups are given. A pickup with no
            // item index returns false and drops normally. A temporary item is given with its
            // decay value; any other item is given as one permanent stack.
            if (actor && body.healthComponent.alive)
            {
                InScope(actor, () => GenericPickupController.CreatePickup(ref info));
                return true;
            }
            UniquePickup pickup = info.pickup;
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null || def.itemIndex == ItemIndex.None)
                return false;
            if (pickup.isTempItem)
                master.inventory.GiveItemTemp(def.itemIndex, pickup.decayValue);
            else
                master.inventory.GiveItemPermanent(def.itemIndex, 1);
            return true;
        }

        static void Purchase(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor interactor)
        {
            if (!NetworkServer.active)
            {
                orig(self, interactor);
                return;
            }
            ArcadeActor actor = interactor ? interactor.GetComponent<ArcadeActor>() : null;
            // Ownership is checked before orig, because the interaction may change the object's
            // state. An interaction that is not Available leaves any earlier owner in place.
            if (self.GetInteractability(interactor) == Interactability.Available)
            {
                if (actor)
                    owners[self.gameObject] = actor;
                else
                    owners.Remove(self.gameObject);
            }
            InScope(actor, () => orig(self, interactor));
        }

        /// <summary>
        /// An owner whose actor has been destroyed reads as null through Unity's object check.
        /// </summary>
        static ArcadeActor Owner(Component source)
        {
            ArcadeActor actor;
            return owners.TryGetValue(source.gameObject, out actor) && actor ? actor : null;
        }

        /// <summary>
        /// The previous actor is restored in finally, so nested scopes unwind correctly and an
        /// exception cannot leave a stale current actor.
        /// </summary>
        static void InScope(ArcadeActor actor, Action action)
        {
            ArcadeActor previous = current;
            current = actor;
            try { action(); }
            finally { current = previous; }
        }

        /// <summary>
        /// Roulette, chest and option-chest drops can come after the purchase call has returned, so
        /// the owner recorded by Purchase connects them to the buyer.
        /// </summary>
        static void RouletteDrop(Action<RouletteChestController, UniquePickup> orig, RouletteChestController self, UniquePickup pickup)
        {
            InScope(Owner(self), () => orig(self, pickup));
        }

        static void ChestDrop(On.RoR2.ChestBehavior.orig_ItemDrop orig, ChestBehavior self)
        {
            InScope(Owner(self), () => orig(self));
        }

        static void OptionDrop(On.RoR2.OptionChestBehavior.orig_ItemDrop orig, OptionChestBehavior self)
        {
            InScope(Owner(self), () => orig(self));
        }

        static void ShopDrop(On.RoR2.ShopTerminalBehavior.orig_DropPickup_bool orig, ShopTerminalBehavior self, bool value)
        {
            // Falls back to the actor in scope when the terminal has no recorded owner, for
            // example a drop made inside the buyer's own purchase call.
            InScope(Owner(self) ?? current, () => orig(self, value));
        }

        static void ShrineDrop(On.RoR2.ShrineChanceBehavior.orig_AddShrineStack orig, ShrineChanceBehavior self, Interactor interactor)
        {
            InScope(interactor ? interactor.GetComponent<ArcadeActor>() : null, () => orig(self, interactor));
        }

        static void ChoiceDrop(On.RoR2.PickupPickerController.orig_CreatePickup_UniquePickup orig, PickupPickerController self, UniquePickup choice)
        {
            // The recipient is the master currently taking part in the picker's prompt, if that
            // master's body is an arcade actor.
            NetworkUIPromptController prompt = self.GetComponent<NetworkUIPromptController>();
            CharacterMaster master = prompt ? prompt.currentParticipantMaster : null;
            CharacterBody body = master ? master.GetBody() : null;
            InScope(body ? body.GetComponent<ArcadeActor>() : null, () => orig(self, choice));
        }

        static void Drop(On.RoR2.PickupDropletController.orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 orig, GenericPickupController.CreatePickupInfo info, Vector3 position, Vector3 velocity)
        {
            // Boss rewards rotate through the recorded recipients.
            if (NetworkServer.active && bossRecipients != null && bossRecipients.Length > 0)
            {
                // The counter is post-incremented, so the first droplet of a boss group passes 0
                // to BossRewardRules, and each droplet after that passes one more.
                int index = BossRewardRules.Recipient(bossDropIndex++, bossRecipients.Length);
                CharacterMaster master = bossRecipients[index];
                CharacterMaster[] previous = bossRecipients;
                // Cleared while this droplet is handled, so any droplet created further down this
                // call takes the ordinary path instead of consuming another rotation slot.
                bossRecipients = null;
                // Created at the droplet's origin, as an ordinary drop is.
                info.position = position;
                try
                {
                    if (!GiveBossItem(master, info))
                        orig(info, position, velocity);
                }
                finally { bossRecipients = previous; }
                return;
            }
            // The recipient is the scoped actor, or else the recorded owner of the droplet's
            // chest. Drops with picker options or an artifact flag, and drops made while Command
            // is enabled, always stay vanilla droplets.
            ArcadeActor recipient = current ?? (info.chest ? Owner(info.chest) : null);
            if (!NetworkServer.active || !recipient || !recipient.Body || !recipient.Body.healthComponent.alive || (info.pickerOptions != null && info.pickerOptions.Length > 0) || info.artifactFlag != GenericPickupController.PickupArtifactFlag.NONE || RoR2.Artifacts.CommandArtifactManager.IsCommandArtifactEnabled)
            {
                orig(info, position, velocity);
                return;
            }
            // The pickup is created directly at the droplet's spawn point instead of launching a
            // droplet, and Created then hands it to the recipient.
            info.position = position;
            InScope(recipient, () => GenericPickupController.CreatePickup(ref info));
        }

        static GenericPickupController Created(On.RoR2.GenericPickupController.orig_CreatePickup orig, ref GenericPickupController.CreatePickupInfo info)
        {
            GenericPickupController pickup = orig(ref info);
            // Only runs for a living scoped actor and a pickup without picker options. The pickup
            // interaction runs with current set to null, so anything created during the pickup is
            // not auto-collected again.
            if (NetworkServer.active && current && current.Body.healthComponent.alive && pickup && (info.pickerOptions == null || info.pickerOptions.Length == 0))
            {
                ArcadeActor recipient = current;
                InScope(null, () => pickup.OnInteractionBegin(recipient.Body.GetComponent<Interactor>()));
            }
            return pickup;
        }

        /// <summary>
        /// Called repeatedly. With no run, every ownership record is dropped. Otherwise entries
        /// whose object or actor has been destroyed are removed. Stale keys are collected first,
        /// because removing entries while enumerating the dictionary throws.
        /// </summary>
        internal static void Tick()
        {
            if (!Run.instance)
            {
                owners.Clear();
                return;
            }
            var stale = new List<GameObject>();
            foreach (KeyValuePair<GameObject, ArcadeActor> pair in owners)
                if (!pair.Key || !pair.Value)
                    stale.Add(pair.Key);
            foreach (GameObject gameObject in stale)
                owners.Remove(gameObject);
        }
    }

    internal static class RunDifficulty
    {
        static readonly FieldInfo levels = typeof(RoR2.UI.DifficultyBarController).GetField("levelsPerSegment", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Levels per segment are taken from the first difficulty bar found. The default of 3 is
        /// kept when there is no bar, the field cannot be read or the value is not positive.
        /// Without a run, ambient level 1 is used.
        /// </summary>
        internal static int Tier()
        {
            float levelsPerSegment = 3f;
            RoR2.UI.DifficultyBarController[] bars = UnityEngine.Object.FindObjectsOfType<RoR2.UI.DifficultyBarController>();
            if (bars.Length > 0)
            {
                object value = levels?.GetValue(bars[0]);
                if (value is float && (float)value > 0f)
                    levelsPerSegment = (float)value;
            }
            return DifficultyRules.NamedTier(Run.instance ? Run.instance.ambientLevel : 1f, levelsPerSegment);
        }

        /// <summary>
        /// Without a run, the mode falls back to the Normal difficulty index.
        /// </summary>
        internal static int Mode { get { return Run.instance ? (int)Run.instance.selectedDifficulty : (int)DifficultyIndex.Normal; } }

        internal static uint NormalChestCost
        {
            get
            {
                // The coefficient comes from the stage's entry difficulty, then from the run's
                // current coefficient, then 1. Mathf.Max clamps the value at 0 before the uint
                // cast, so a negative value cannot wrap around. Without a run, the base cost of 25
                // is returned unscaled.
                float coefficient = Stage.instance ? Stage.instance.entryDifficultyCoefficient : (Run.instance ? Run.instance.difficultyCoefficient : 1f);
                return (uint)Mathf.Max(0, Run.instance ? Run.instance.GetDifficultyScaledCost(25, coefficient) : 25);
            }
        }

        internal static uint LargeChestCost
        {
            get
            {
                // Same coefficient chain and clamp as the normal chest, applied to
                // Plugin.LargeChestBaseCost.
                float coefficient = Stage.instance ? Stage.instance.entryDifficultyCoefficient : (Run.instance ? Run.instance.difficultyCoefficient : 1f);
                return (uint)Mathf.Max(0, Run.instance ? Run.instance.GetDifficultyScaledCost(Plugin.LargeChestBaseCost, coefficient) : Plugin.LargeChestBaseCost);
            }
        }
    }
}
