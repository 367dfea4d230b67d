/*
 * Lets an arcade actor's body support a teammate. It checks that a target is a living,
 * player-controlled ally with an inventory, looks up its network user, and transfers items or
 * heals it. Give and Heal recheck eligibility on every call, so a target no longer valid is
 * refused with false.
 */
using RoR2;
using UnityEngine;

namespace EntertainmentPack;

internal static class PlayerSupport
{
    /// <summary>
    /// Unity object truthiness is used, so destroyed components count as missing.
    /// </summary>
    internal static bool Eligible(ArcadeActor actor, CharacterBody other) => other && other != actor.Body && other.isPlayerControlled &&
        other.healthComponent && other.healthComponent.alive && other.teamComponent && actor.Body.teamComponent && other.teamComponent.teamIndex == actor.Body.teamComponent.teamIndex && other.inventory;

    internal static NetworkUser User(CharacterBody body)
    {
        var controller = body.master ? body.master.GetComponent<PlayerCharacterMasterController>() : null;
        return controller ? controller.networkUser : null;
    }

    internal static System.Collections.Generic.List<ItemIndex> GiftItems(ArcadeActor actor)
    {
        var owned = new System.Collections.Generic.List<ItemIndex>();
        foreach (var item in ItemCatalog.allItems)
        {
            var def = ItemCatalog.GetItemDef(item);
            // Only visible, removable items the actor permanently holds can be gifted.
            if (def && !def.hidden && def.canRemove && actor.Body.inventory.GetItemCountPermanent(item) > 0) owned.Add(item);
        }
        return owned;
    }

    internal static bool Give(ArcadeActor actor, ItemIndex item)
    {
        // Both checks run before anything is removed, so a failure changes neither inventory.
        if (!Eligible(actor, actor.Target) || !GiftItems(actor).Contains(item)) return false;
        actor.Body.inventory.RemoveItemPermanent(item, 1);
        actor.Target.inventory.GiveItemPermanent(item, 1);
        return true;
    }

    internal static bool Heal(ArcadeActor actor)
    {
        if (!Eligible(actor, actor.Target)) return false;
        var health = actor.Target.healthComponent;
        health.Heal(health.fullHealth, default, true);
        health.RechargeShieldFull();
        var target = actor.Target.GetComponent<ArcadeActor>();
        // An ArcadeActor target also has its integrity restored to maximum.
        if (target) target.Integrity = target.MaxIntegrity;
        return true;
    }
}
