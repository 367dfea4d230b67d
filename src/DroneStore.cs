/*
 * Resolves a fixed list of drone offers against the game's broken-drone prefabs, then prices and
 * spawns them. Load is a coroutine that copies each prefab's money cost and summon master into its
 * DroneProduct. Price and Deliver read those fields by array index, so they rely on Load having
 * finished first. Price scales the stored cost to the current difficulty before passing it to
 * DroneShopRules, and Deliver summons the copied master next to the buying actor.
 */
using System.Collections;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace EntertainmentPack
{
    internal static class DroneStore
    {
        internal const string Home = "http://drones-r-us.micro/";
        /// <summary>
        /// Order matters, because Price and Deliver take an index into this array. The third
        /// argument is the prefab name that Load looks up.
        /// </summary>
        internal static readonly DroneProduct[] Products = new DroneProduct[]
        {
            new DroneProduct("GUNNER DRONE"       , "Your dependable flying fire support."       , "Drone1Broken"),
            new DroneProduct("HEALING DRONE"      , "A little medical help for your team."       , "Drone2Broken"),
            new DroneProduct("MISSILE DRONE"      , "Airborne support with extra explosive enthusiasm.", "MissileDroneBroken"),
            new DroneProduct("FLAME DRONE"        , "Close-range firepower. Literally."          , "FlameDroneBroken"),
            new DroneProduct("EMERGENCY DRONE"    , "Extra healing when things get rough."       , "EmergencyDroneBroken"),
            new DroneProduct("TC-280 PROTOTYPE"   , "Heavy-duty air support for a heavy-duty budget.", "MegaDroneBroken"),
        };

        internal static IEnumerator Load(Plugin owner)
        {
            foreach (DroneProduct product in Products)
            {
                // Assets load one after another, and the coroutine yields one frame at a time
                // until each handle is done.
                var handle = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Drones/" + product.Asset + ".prefab");
                while (!handle.IsDone) yield return null;
                if (handle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded && handle.Result)
                {
                    PurchaseInteraction purchase = handle.Result.GetComponent<PurchaseInteraction>();
                    SummonMasterBehavior summon = handle.Result.GetComponent<SummonMasterBehavior>();
                    // A product keeps its existing cost and master when the prefab failed to load,
                    // lacks either component, has no master, or is not bought with money.
                    if (purchase && summon && summon.masterPrefab && purchase.costType == CostTypeIndex.Money)
                    {
                        product.BaseCost = purchase.cost;
                        product.Master = summon.masterPrefab;
                    }
                }
            }
            owner.StartupStep("Drone storefront assets loaded asynchronously");
        }

        internal static uint Price(int index)
        {
            // The index is not range-checked here, so it must lie within Products.
            DroneProduct product = Products[index];
            // Difficulty prefers the coefficient at stage entry, then the run's live coefficient,
            // and falls back to 1 outside a run.
            float difficulty = Stage.instance ? Stage.instance.entryDifficultyCoefficient : Run.instance ? Run.instance.difficultyCoefficient : 1f;
            // Outside a run the base cost is used unscaled. A negative result is clamped to zero
            // before the unsigned cast.
            uint scaled = unchecked((uint)Mathf.Max(0, Run.instance ? Run.instance.GetDifficultyScaledCost(product.BaseCost, difficulty) : product.BaseCost));
            return DroneShopRules.Price(scaled);
        }

        internal static bool Deliver(ArcadeActor actor, int index)
        {
            // Out-of-range indices and products whose master was never loaded return false.
            if (index < 0 || index >= Products.Length || !Products[index].Master) return false;
            // The drone appears three units above the buyer's core, joins the buyer's team, uses
            // the ambient level and counts toward the team member limit.
            MasterSummon summon = new MasterSummon
            {
                masterPrefab = Products[index].Master,
                position = actor.Body.corePosition + Vector3.up * 3f,
                rotation = Quaternion.identity,
                summonerBodyObject = actor.gameObject,
                teamIndexOverride = actor.Body.teamComponent.teamIndex,
                useAmbientLevel = true,
                ignoreTeamMemberLimit = false
            };
            // The spawned master converts to bool through Unity object truthiness, so true means a
            // master was created.
            return (bool)summon.Perform();
        }
    }
}
