// Stand-in for MMHOOK's On.* hooks on the game (On.RoR2...), which can't be had here: for each game method the
// mod hooks, the orig_/hook_ delegates and the event. The stand-in game method runs its hook chain (the last
// added outermost) around its own plain body; `-=` removes a hook.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine;
using R = global::RoR2;

namespace On
{
    /// <summary>The hooks of one game method. Run(body) gives the body wrapped in them, the last added outermost.</summary>
    internal sealed class HookChain<THook, TOrig> where THook : Delegate where TOrig : Delegate
    {
        // bind(hook, inner) = (args) => hook(inner, args); compiled once per method signature.
        static readonly Func<THook, TOrig, TOrig> bind = Bind();
        /// <summary>
        /// Unlike MMHOOK, whose event accessors hand each hook to MonoMod to detour the game method
        /// as soon as it is added, this list only stores the hooks. Nothing patches the game
        /// method, so a hook runs only when the matching game method itself calls Run on this
        /// chain.
        /// </summary>
        readonly List<THook> hooks = new List<THook>();
        internal void Add(THook hook) { if (hook != null) hooks.Add(hook); }
        internal void Remove(THook hook) { var i = hooks.LastIndexOf(hook); if (i >= 0) hooks.RemoveAt(i); }
        internal TOrig Run(TOrig body) { foreach (var hook in hooks.ToArray()) body = bind(hook, body); return body; }
        static Func<THook, TOrig, TOrig> Bind()
        {
            var hook = Expression.Parameter(typeof(THook)); var inner = Expression.Parameter(typeof(TOrig));
            var args = typeof(TOrig).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var call = Expression.Lambda<TOrig>(Expression.Invoke(hook, new Expression[] { inner }.Concat(args)), args);
            return Expression.Lambda<Func<THook, TOrig, TOrig>>(call, hook, inner).Compile();
        }
    }
}

namespace On.RoR2
{
    public static class AllPlayersTrigger
    {
        public delegate void orig_FixedUpdate(R.AllPlayersTrigger self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, R.AllPlayersTrigger self);
        internal static readonly HookChain<hook_FixedUpdate, orig_FixedUpdate> fixedUpdate = new();
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
    }
    public static class BossGroup
    {
        public delegate void orig_DropRewards(R.BossGroup self);
        public delegate void hook_DropRewards(orig_DropRewards orig, R.BossGroup self);
        internal static readonly HookChain<hook_DropRewards, orig_DropRewards> dropRewards = new();
        public static event hook_DropRewards DropRewards { add => dropRewards.Add(value); remove => dropRewards.Remove(value); }
    }
    public static class BullseyeSearch
    {
        public delegate IEnumerable<R.HurtBox> orig_GetResults(R.BullseyeSearch self);
        public delegate IEnumerable<R.HurtBox> hook_GetResults(orig_GetResults orig, R.BullseyeSearch self);
        internal static readonly HookChain<hook_GetResults, orig_GetResults> getResults = new();
        public static event hook_GetResults GetResults { add => getResults.Add(value); remove => getResults.Remove(value); }
    }
    public static class CameraRigController
    {
        public delegate void orig_SetCameraState(R.CameraRigController self, R.CameraState cameraState);
        public delegate void hook_SetCameraState(orig_SetCameraState orig, R.CameraRigController self, R.CameraState cameraState);
        internal static readonly HookChain<hook_SetCameraState, orig_SetCameraState> setCameraState = new();
        public static event hook_SetCameraState SetCameraState { add => setCameraState.Add(value); remove => setCameraState.Remove(value); }
    }
    public static class CharacterBody
    {
        public delegate void orig_OnEquipmentGained(R.CharacterBody self, R.EquipmentDef equipmentDef);
        public delegate void hook_OnEquipmentGained(orig_OnEquipmentGained orig, R.CharacterBody self, R.EquipmentDef equipmentDef);
        internal static readonly HookChain<hook_OnEquipmentGained, orig_OnEquipmentGained> onEquipmentGained = new();
        public static event hook_OnEquipmentGained OnEquipmentGained { add => onEquipmentGained.Add(value); remove => onEquipmentGained.Remove(value); }
        public delegate void orig_RecalculateStats(R.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, R.CharacterBody self);
        internal static readonly HookChain<hook_RecalculateStats, orig_RecalculateStats> recalculateStats = new();
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }
    }
    public static class ChestBehavior
    {
        public delegate void orig_ItemDrop(R.ChestBehavior self);
        public delegate void hook_ItemDrop(orig_ItemDrop orig, R.ChestBehavior self);
        internal static readonly HookChain<hook_ItemDrop, orig_ItemDrop> itemDrop = new();
        public static event hook_ItemDrop ItemDrop { add => itemDrop.Add(value); remove => itemDrop.Remove(value); }
    }
    public static class EffectManager
    {
        public delegate void orig_SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit);
        public delegate void hook_SimpleMuzzleFlash(orig_SimpleMuzzleFlash orig, GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit);
        internal static readonly HookChain<hook_SimpleMuzzleFlash, orig_SimpleMuzzleFlash> simpleMuzzleFlash = new();
        public static event hook_SimpleMuzzleFlash SimpleMuzzleFlash { add => simpleMuzzleFlash.Add(value); remove => simpleMuzzleFlash.Remove(value); }
        public delegate void orig_SpawnEffect_GameObject_EffectData_bool(GameObject effectPrefab, R.EffectData effectData, bool transmit);
        public delegate void hook_SpawnEffect_GameObject_EffectData_bool(orig_SpawnEffect_GameObject_EffectData_bool orig, GameObject effectPrefab, R.EffectData effectData, bool transmit);
        internal static readonly HookChain<hook_SpawnEffect_GameObject_EffectData_bool, orig_SpawnEffect_GameObject_EffectData_bool> spawnEffect = new();
        public static event hook_SpawnEffect_GameObject_EffectData_bool SpawnEffect_GameObject_EffectData_bool { add => spawnEffect.Add(value); remove => spawnEffect.Remove(value); }
    }
    public static class GenericPickupController
    {
        public delegate R.GenericPickupController orig_CreatePickup(ref R.GenericPickupController.CreatePickupInfo createPickupInfo);
        public delegate R.GenericPickupController hook_CreatePickup(orig_CreatePickup orig, ref R.GenericPickupController.CreatePickupInfo createPickupInfo);
        internal static readonly HookChain<hook_CreatePickup, orig_CreatePickup> createPickup = new();
        public static event hook_CreatePickup CreatePickup { add => createPickup.Add(value); remove => createPickup.Remove(value); }
    }
    public static class GlobalEventManager
    {
        public delegate void orig_OnCharacterDeath(R.GlobalEventManager self, R.DamageReport damageReport);
        public delegate void hook_OnCharacterDeath(orig_OnCharacterDeath orig, R.GlobalEventManager self, R.DamageReport damageReport);
        internal static readonly HookChain<hook_OnCharacterDeath, orig_OnCharacterDeath> onCharacterDeath = new();
        public static event hook_OnCharacterDeath OnCharacterDeath { add => onCharacterDeath.Add(value); remove => onCharacterDeath.Remove(value); }
        public delegate void orig_OnHitAll(R.GlobalEventManager self, R.DamageInfo damageInfo, GameObject hitObject);
        public delegate void hook_OnHitAll(orig_OnHitAll orig, R.GlobalEventManager self, R.DamageInfo damageInfo, GameObject hitObject);
        internal static readonly HookChain<hook_OnHitAll, orig_OnHitAll> onHitAll = new();
        public static event hook_OnHitAll OnHitAll { add => onHitAll.Add(value); remove => onHitAll.Remove(value); }
        public delegate void orig_OnHitEnemy(R.GlobalEventManager self, R.DamageInfo damageInfo, GameObject victim);
        public delegate void hook_OnHitEnemy(orig_OnHitEnemy orig, R.GlobalEventManager self, R.DamageInfo damageInfo, GameObject victim);
        internal static readonly HookChain<hook_OnHitEnemy, orig_OnHitEnemy> onHitEnemy = new();
        public static event hook_OnHitEnemy OnHitEnemy { add => onHitEnemy.Add(value); remove => onHitEnemy.Remove(value); }
    }
    public static class HealthComponent
    {
        public delegate float orig_Heal(R.HealthComponent self, float amount, R.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, R.HealthComponent self, float amount, R.ProcChainMask procChainMask, bool nonRegen);
        internal static readonly HookChain<hook_Heal, orig_Heal> heal = new();
        public static event hook_Heal Heal { add => heal.Add(value); remove => heal.Remove(value); }
        public delegate void orig_TakeDamage(R.HealthComponent self, R.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, R.HealthComponent self, R.DamageInfo damageInfo);
        internal static readonly HookChain<hook_TakeDamage, orig_TakeDamage> takeDamage = new();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }
    }
    public static class HoldoutZoneController
    {
        public delegate bool orig_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody(R.HoldoutZoneController holdoutZoneController, Vector3 origin, float chargingRadiusSqr, R.CharacterBody characterBody);
        public delegate bool hook_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody(orig_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody orig, R.HoldoutZoneController holdoutZoneController, Vector3 origin, float chargingRadiusSqr, R.CharacterBody characterBody);
        internal static readonly HookChain<hook_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody, orig_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody> isBodyInChargingRadius = new();
        public static event hook_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody { add => isBodyInChargingRadius.Add(value); remove => isBodyInChargingRadius.Remove(value); }
    }
    public static class Inventory
    {
        public delegate int orig_CalculateEffectiveItemStacks(R.Inventory self, R.ItemIndex itemIndex);
        public delegate int hook_CalculateEffectiveItemStacks(orig_CalculateEffectiveItemStacks orig, R.Inventory self, R.ItemIndex itemIndex);
        internal static readonly HookChain<hook_CalculateEffectiveItemStacks, orig_CalculateEffectiveItemStacks> calculateEffectiveItemStacks = new();
        public static event hook_CalculateEffectiveItemStacks CalculateEffectiveItemStacks { add => calculateEffectiveItemStacks.Add(value); remove => calculateEffectiveItemStacks.Remove(value); }
        public delegate int orig_GetItemCountEffective_ItemIndex(R.Inventory self, R.ItemIndex itemIndex);
        public delegate int hook_GetItemCountEffective_ItemIndex(orig_GetItemCountEffective_ItemIndex orig, R.Inventory self, R.ItemIndex itemIndex);
        internal static readonly HookChain<hook_GetItemCountEffective_ItemIndex, orig_GetItemCountEffective_ItemIndex> getItemCountEffective = new();
        public static event hook_GetItemCountEffective_ItemIndex GetItemCountEffective_ItemIndex { add => getItemCountEffective.Add(value); remove => getItemCountEffective.Remove(value); }
        public delegate int orig_GetItemCountPermanent_ItemIndex(R.Inventory self, R.ItemIndex itemIndex);
        public delegate int hook_GetItemCountPermanent_ItemIndex(orig_GetItemCountPermanent_ItemIndex orig, R.Inventory self, R.ItemIndex itemIndex);
        internal static readonly HookChain<hook_GetItemCountPermanent_ItemIndex, orig_GetItemCountPermanent_ItemIndex> getItemCountPermanent = new();
        public static event hook_GetItemCountPermanent_ItemIndex GetItemCountPermanent_ItemIndex { add => getItemCountPermanent.Add(value); remove => getItemCountPermanent.Remove(value); }
    }
    public static class MultiBodyTrigger
    {
        public delegate void orig_FixedUpdate(R.MultiBodyTrigger self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, R.MultiBodyTrigger self);
        internal static readonly HookChain<hook_FixedUpdate, orig_FixedUpdate> fixedUpdate = new();
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
    }
    public static class OnTriggerEvent
    {
        public delegate void orig_OnTriggerEnter(R.OnTriggerEvent self, Collider collider);
        public delegate void hook_OnTriggerEnter(orig_OnTriggerEnter orig, R.OnTriggerEvent self, Collider collider);
        internal static readonly HookChain<hook_OnTriggerEnter, orig_OnTriggerEnter> onTriggerEnter = new();
        public static event hook_OnTriggerEnter OnTriggerEnter { add => onTriggerEnter.Add(value); remove => onTriggerEnter.Remove(value); }
    }
    public static class OptionChestBehavior
    {
        public delegate void orig_ItemDrop(R.OptionChestBehavior self);
        public delegate void hook_ItemDrop(orig_ItemDrop orig, R.OptionChestBehavior self);
        internal static readonly HookChain<hook_ItemDrop, orig_ItemDrop> itemDrop = new();
        public static event hook_ItemDrop ItemDrop { add => itemDrop.Add(value); remove => itemDrop.Remove(value); }
    }
    public static class PickupDropletController
    {
        public delegate void orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(R.GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity);
        public delegate void hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 orig, R.GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity);
        internal static readonly HookChain<hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3, orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3> createPickupDroplet = new();
        public static event hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 { add => createPickupDroplet.Add(value); remove => createPickupDroplet.Remove(value); }
    }
    public static class PickupPickerController
    {
        public delegate void orig_CreatePickup_UniquePickup(R.PickupPickerController self, R.UniquePickup pickup);
        public delegate void hook_CreatePickup_UniquePickup(orig_CreatePickup_UniquePickup orig, R.PickupPickerController self, R.UniquePickup pickup);
        internal static readonly HookChain<hook_CreatePickup_UniquePickup, orig_CreatePickup_UniquePickup> createPickup = new();
        public static event hook_CreatePickup_UniquePickup CreatePickup_UniquePickup { add => createPickup.Add(value); remove => createPickup.Remove(value); }
    }
    public static class PurchaseInteraction
    {
        public delegate void orig_OnInteractionBegin(R.PurchaseInteraction self, R.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, R.PurchaseInteraction self, R.Interactor activator);
        internal static readonly HookChain<hook_OnInteractionBegin, orig_OnInteractionBegin> onInteractionBegin = new();
        public static event hook_OnInteractionBegin OnInteractionBegin { add => onInteractionBegin.Add(value); remove => onInteractionBegin.Remove(value); }
    }
    public static class ShopTerminalBehavior
    {
        public delegate void orig_DropPickup_bool(R.ShopTerminalBehavior self, bool isDuplicated);
        public delegate void hook_DropPickup_bool(orig_DropPickup_bool orig, R.ShopTerminalBehavior self, bool isDuplicated);
        internal static readonly HookChain<hook_DropPickup_bool, orig_DropPickup_bool> dropPickup = new();
        public static event hook_DropPickup_bool DropPickup_bool { add => dropPickup.Add(value); remove => dropPickup.Remove(value); }
    }
    public static class ShrineChanceBehavior
    {
        public delegate void orig_AddShrineStack(R.ShrineChanceBehavior self, R.Interactor activator);
        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, R.ShrineChanceBehavior self, R.Interactor activator);
        internal static readonly HookChain<hook_AddShrineStack, orig_AddShrineStack> addShrineStack = new();
        public static event hook_AddShrineStack AddShrineStack { add => addShrineStack.Add(value); remove => addShrineStack.Remove(value); }
    }
    public static class TeleporterInteraction
    {
        public delegate void orig_OnInteractionBegin(R.TeleporterInteraction self, R.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, R.TeleporterInteraction self, R.Interactor activator);
        internal static readonly HookChain<hook_OnInteractionBegin, orig_OnInteractionBegin> onInteractionBegin = new();
        public static event hook_OnInteractionBegin OnInteractionBegin { add => onInteractionBegin.Add(value); remove => onInteractionBegin.Remove(value); }
    }
}

namespace On.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public delegate void orig_OnBodyDamaged(R.CharacterAI.BaseAI self, R.DamageReport damageReport);
        public delegate void hook_OnBodyDamaged(orig_OnBodyDamaged orig, R.CharacterAI.BaseAI self, R.DamageReport damageReport);
        internal static readonly HookChain<hook_OnBodyDamaged, orig_OnBodyDamaged> onBodyDamaged = new();
        public static event hook_OnBodyDamaged OnBodyDamaged { add => onBodyDamaged.Add(value); remove => onBodyDamaged.Remove(value); }
        public delegate void orig_UpdateTargets(R.CharacterAI.BaseAI self);
        public delegate void hook_UpdateTargets(orig_UpdateTargets orig, R.CharacterAI.BaseAI self);
        internal static readonly HookChain<hook_UpdateTargets, orig_UpdateTargets> updateTargets = new();
        public static event hook_UpdateTargets UpdateTargets { add => updateTargets.Add(value); remove => updateTargets.Remove(value); }
    }
}

namespace On.RoR2.Orbs
{
    public static class OrbManager
    {
        public delegate void orig_AddOrb(R.Orbs.OrbManager self, R.Orbs.Orb orb);
        public delegate void hook_AddOrb(orig_AddOrb orig, R.Orbs.OrbManager self, R.Orbs.Orb orb);
        internal static readonly HookChain<hook_AddOrb, orig_AddOrb> addOrb = new();
        public static event hook_AddOrb AddOrb { add => addOrb.Add(value); remove => addOrb.Remove(value); }
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileManager
    {
        public delegate void orig_FireProjectile_FireProjectileInfo(R.Projectile.ProjectileManager self, R.Projectile.FireProjectileInfo fireProjectileInfo);
        public delegate void hook_FireProjectile_FireProjectileInfo(orig_FireProjectile_FireProjectileInfo orig, R.Projectile.ProjectileManager self, R.Projectile.FireProjectileInfo fireProjectileInfo);
        internal static readonly HookChain<hook_FireProjectile_FireProjectileInfo, orig_FireProjectile_FireProjectileInfo> fireProjectile = new();
        public static event hook_FireProjectile_FireProjectileInfo FireProjectile_FireProjectileInfo { add => fireProjectile.Add(value); remove => fireProjectile.Remove(value); }
    }
}

namespace On.RoR2.UI
{
    public static class ItemInventoryDisplay
    {
        public delegate void orig_OnInventoryChanged(R.UI.ItemInventoryDisplay self);
        public delegate void hook_OnInventoryChanged(orig_OnInventoryChanged orig, R.UI.ItemInventoryDisplay self);
        internal static readonly HookChain<hook_OnInventoryChanged, orig_OnInventoryChanged> onInventoryChanged = new();
        public static event hook_OnInventoryChanged OnInventoryChanged { add => onInventoryChanged.Add(value); remove => onInventoryChanged.Remove(value); }
    }
    public static class MPEventSystem
    {
        public delegate void orig_LateUpdate(R.UI.MPEventSystem self);
        public delegate void hook_LateUpdate(orig_LateUpdate orig, R.UI.MPEventSystem self);
        internal static readonly HookChain<hook_LateUpdate, orig_LateUpdate> lateUpdate = new();
        public static event hook_LateUpdate LateUpdate { add => lateUpdate.Add(value); remove => lateUpdate.Remove(value); }
    }
}
