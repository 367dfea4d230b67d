/*
 * Draws item icons in an immediate-mode GUI, loading any that are not already on the ItemDef
 * through Addressables. Get returns the item's sprite, or else starts one cached load per item
 * index and returns null until that load succeeds. Draw fits the sprite into a rect, and Dispose
 * releases the loads.
 */
namespace EntertainmentPack;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Sprites;

internal static class NativeItemIcons
{
    /// <summary>
    /// Null when ItemDef has no such public field; Get then returns null for any item without a
    /// direct sprite.
    /// </summary>
    private static readonly FieldInfo referenceField = typeof(ItemDef).GetField("pickupIconSpriteReference", BindingFlags.Instance | BindingFlags.Public);
    private static readonly Dictionary<ItemIndex, AsyncOperationHandle<Sprite>> requests = new();

    private static Sprite Get(ItemDef item)
    {
        if (item.pickupIconSprite) return item.pickupIconSprite;
        if (!requests.TryGetValue(item.itemIndex, out var request))
        {
            if (referenceField?.GetValue(item) is not AssetReferenceT<Sprite> reference || !reference.RuntimeKeyIsValid()) return null;
            request = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey);
            requests.Add(item.itemIndex, request);
        }
        return request.IsDone && request.Status == AsyncOperationStatus.Succeeded ? request.Result : null;
    }

    internal static void Draw(Rect rect, ItemDef item)
    {
        if (!item) return;
        var sprite = Get(item);
        if (!sprite) return;
        var uv = DataUtility.GetOuterUV(sprite);
        var source = sprite.rect.size;
        // Aspect-fit and centred: for example, a 32x32 sprite in a 64x32 rect gets scale 1 and is
        // drawn 32x32 in the middle. The outer UV selects the sprite's region of its texture.
        float scale = Mathf.Min(rect.width / source.x, rect.height / source.y);
        GUI.DrawTextureWithTexCoords(
            new Rect(rect.center.x - source.x * scale / 2, rect.center.y - source.y * scale / 2, source.x * scale, source.y * scale),
            sprite.texture, new Rect(uv.x, uv.y, uv.z - uv.x, uv.w - uv.y));
    }

    /// <summary>Releases every icon load started here.</summary>
    internal static void Dispose()
    {
        foreach (var request in requests.Values) if (request.IsValid()) Addressables.Release(request);
        requests.Clear();
    }
}
