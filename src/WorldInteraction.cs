/*
 * Gathers the scene's usable objects on each call by scanning loaded behaviours, sorts them onto
 * action pages through ActionRules and orders each page by rank, then names them, checks them and
 * has the actor body's Interactor use them. Callers reach multishop terminals through ShopChoices
 * and ShopLabel rather than the scan. Use acts only on the server, while Aimed and Nearby only
 * pick an object: Aimed by a sphere cast along a ray, Nearby by distance from the actor. No state
 * is kept between calls, so every list follows the scene as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace EntertainmentPack;

/// <summary>
/// The world's interactables as the action menu, the deployed walker and the explore camera see them. A
/// multishop is listed as one entry on the chest page whose terminals are its choices; progress zones join the shrine page.
/// </summary>
static class WorldInteraction
{
    /// <summary>
    /// Reach bounds the aimed sphere cast and its hits at 60 m; WalkerReach limits Nearby to
    /// objects within 6 m of the actor.
    /// </summary>
    const float Reach = 60f, WalkerReach = 6f;

    /// <summary>Read from the active scene on every use, so it is right at once after a scene change.</summary>
    internal static CycleArea Area
    {
        get
        {
            // The bazaar and arena are told by scene name first; any other scene is a Stage only
            // if the catalog has a Stage def for it, and an unknown scene is Other.
            string scene = SceneManager.GetActiveScene().name;
            if (scene == "bazaar") return CycleArea.Bazaar;
            if (scene == "arena") return CycleArea.VoidFields;
            SceneDef def = SceneCatalog.GetSceneDefFromSceneName(scene);
            return def && def.sceneType == SceneType.Stage ? CycleArea.Stage : CycleArea.Other;
        }
    }

    /// <summary>Every usable world object once: multishops stand for their terminals.</summary>
    static List<MonoBehaviour> Interactables()
    {
        var found = new List<MonoBehaviour>();
        var terminals = new HashSet<GameObject>();
        // Terminals of every shop are collected, even a disabled shop's, so they stay out of the
        // list while only active shops are listed.
        foreach (MultiShopController shop in UnityEngine.Object.FindObjectsOfType<MultiShopController>())
        {
            foreach (GameObject terminal in shop.terminalGameObjects) if (terminal) terminals.Add(terminal);
            if (shop.isActiveAndEnabled) found.Add(shop);
        }
        // Each call scans every loaded behaviour; progress zones are left to the Shrine page and
        // terminals to their shop.
        foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            if (behaviour is IInteractable && !(behaviour is ProgressZoneOffer) && behaviour.isActiveAndEnabled && !terminals.Contains(behaviour.gameObject)) found.Add(behaviour);
        return found;
    }

    static string Name(MonoBehaviour o) => o.gameObject.name.Replace("(Clone)", "");

    static ActionPage Page(MonoBehaviour o)
    {
        string name = Name(o);
        // The four flags go in order: teleporter or portal, pickup, drone, chest-like;
        // ActionRules.Category chooses the page.
        return ActionRules.Category(o is TeleporterInteraction || name.IndexOf("portal", StringComparison.OrdinalIgnoreCase) >= 0,
            o is GenericPickupController || o is PickupPickerController, o.GetComponent<SummonMasterBehavior>() || ActionRules.DroneName(name),
            o is MultiShopController || o.GetComponent<ChestBehavior>() || o.GetComponent<RouletteChestController>() || o.GetComponent<OptionChestBehavior>() || ActionRules.ItemRewardName(name));
    }

    static int Rank(MonoBehaviour o, ActionPage page)
    {
        // Off the Item page only chest and shrine entries are ranked, by name; others tie at 0 and
        // keep instance-id order.
        if (page != ActionPage.Item) return page == ActionPage.Chest || page == ActionPage.Shrine ? ActionRules.ChestRank(Name(o)) : 0;
        PickupDef def = o is GenericPickupController pickup ? PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex) : null;
        // A picker, or a pickup with no def, is ranked as an empty tier with no equipment or
        // temporary flag.
        if (def == null) return ActionRules.ItemRank("", false, false, false);
        ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
        return ActionRules.ItemRank(item ? item.tier.ToString() : "", def.equipmentIndex != EquipmentIndex.None, ((GenericPickupController)o).pickup.isTempItem, false);
    }

    internal static List<MonoBehaviour> List(ArcadeActor actor, ActionPage page)
    {
        var list = new List<MonoBehaviour>();
        // Pages ordered before Chest hold no world objects and come back empty.
        if (page < ActionPage.Chest) return list;
        foreach (MonoBehaviour o in Interactables()) if (Page(o) == page) list.Add(o);
        if (page == ActionPage.Shrine) list.AddRange(ProgressZones.List(actor));
        // Instance id breaks ties, so equal ranks keep the same order from one call to the next.
        return list.OrderBy(o => Rank(o, page)).ThenBy(o => o.GetInstanceID()).ToList();
    }

    static Interactor User(ArcadeActor actor) => actor && actor.Body ? actor.Body.GetComponent<Interactor>() : null;

    internal static void Describe(ArcadeActor actor, MonoBehaviour o, out string name, out string detail)
    {
        name = o ? ActionRules.DisplayName(Name(o)) : "Gone"; detail = "";
        if (o is ProgressZoneOffer zone) { name = ProgressZones.Title(zone.Source); detail = zone.GetContextString(User(actor)); }
        else if (o is PurchaseInteraction purchase)
        {
            if (!string.IsNullOrEmpty(purchase.displayNameToken)) name = Language.GetString(purchase.displayNameToken);
            // A free use reads USE, money reads as $25, and other currencies as the amount, a
            // space and the cost type's name.
            detail = purchase.cost <= 0 ? "USE" : purchase.costType == CostTypeIndex.Money ? "$" + purchase.cost : purchase.cost + " " + purchase.costType;
        }
        else if (o is GenericPickupController pickup)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex);
            if (def != null) name = Language.GetString(def.nameToken);
            detail = "PICK UP";
        }
        else if (o is TeleporterInteraction teleporter) { name = "Teleporter"; detail = teleporter.isIdle ? "ACTIVATE" : "CHARGING"; }
        else if (o is MultiShopController) { name = "Multi-shop"; detail = "CHOOSE A TERMINAL"; }
    }

    internal static bool Available(ArcadeActor actor, MonoBehaviour o)
    {
        Interactor user = User(actor);
        if (!o || !user) return false;
        // A multishop is usable when any terminal is; a missing terminal comes back null from
        // ShopChoices and counts as unavailable.
        if (o is MultiShopController) return Array.Exists(ShopChoices(o), terminal => Available(actor, terminal));
        if (!(o is IInteractable interactable) || interactable.GetInteractability(user) != Interactability.Available) return false;
        // Purchases must also be affordable by the interactor; other interactables need only
        // report Available.
        return !(o is PurchaseInteraction purchase) || purchase.CanBeAffordedByInteractor(user);
    }

    /// <summary>Server only: the actor body's Interactor begins the interaction. An idle teleporter that stays
    /// idle (the fight gate refused it) has not acted.</summary>
    internal static bool Use(ArcadeActor actor, MonoBehaviour o)
    {
        // Returns false off the server or when Available fails, so callers can tell whether
        // anything happened.
        if (!NetworkServer.active || !Available(actor, o) || !(o is IInteractable interactable)) return false;
        interactable.OnInteractionBegin(User(actor));
        return !(o is TeleporterInteraction teleporter) || !teleporter.isIdle;
    }

    internal static PurchaseInteraction[] ShopChoices(MonoBehaviour o)
    {
        if (!(o is MultiShopController shop)) return Array.Empty<PurchaseInteraction>();
        // Same length and order as terminalGameObjects, so an index matches a terminal; destroyed
        // terminals leave null.
        var choices = new PurchaseInteraction[shop.terminalGameObjects.Length];
        for (int i = 0; i < choices.Length; i++) choices[i] = shop.terminalGameObjects[i] ? shop.terminalGameObjects[i].GetComponent<PurchaseInteraction>() : null;
        return choices;
    }

    internal static string ShopLabel(ArcadeActor actor, PurchaseInteraction terminal)
    {
        ShopTerminalBehavior shop = terminal.GetComponent<ShopTerminalBehavior>();
        PickupDef def = shop ? PickupCatalog.GetPickupDef(shop.CurrentPickupIndex()) : null;
        // Two lines: the pickup's name, or ? without a shop terminal or pickup def, then $ and the
        // cost.
        return (def != null ? Language.GetString(def.nameToken) : "?") + "\n$" + terminal.cost;
    }

    internal static void Click(ArcadeActor actor, Ray ray) => Use(actor, Aimed(actor, ray));

    internal static MonoBehaviour Nearby(ArcadeActor actor, Ray ray)
    {
        MonoBehaviour best = null; float bestDistance = WalkerReach;
        foreach (MonoBehaviour o in Interactables())
        {
            Vector3 offset = o.transform.position - actor.transform.position;
            // Keeps the nearest object closer than 6 m that is not behind the ray; one exactly
            // beside it (dot 0) still counts.
            if (offset.magnitude < bestDistance && Vector3.Dot(offset, ray.direction) >= 0f) { best = o; bestDistance = offset.magnitude; }
        }
        return best;
    }

    /// <summary>Reads colliders only, so it also runs on a client.</summary>
    internal static MonoBehaviour Aimed(ArcadeActor actor, Ray ray)
    {
        MonoBehaviour best = null; float bestDistance = Reach;
        // All layers with triggers ignored; every hit is checked, keeping the closest.
        foreach (RaycastHit hit in Physics.SphereCastAll(ray, 0.5f, Reach, -1, QueryTriggerInteraction.Ignore))
        {
            if (!hit.collider || hit.distance >= bestDistance) continue;
            // The interactable may sit on a parent of the hit collider; a terminal's own collider
            // yields the terminal itself.
            MonoBehaviour o = hit.collider.GetComponentInParent<IInteractable>() as MonoBehaviour;
            if (o && !(o is ProgressZoneOffer)) { best = o; bestDistance = hit.distance; }
        }
        return best;
    }
}
