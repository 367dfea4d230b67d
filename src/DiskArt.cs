/*
 * Loads PNG images embedded as assembly resources on first request and caches each texture by
 * name. Later calls reuse the same texture, and Dispose destroys every cached texture and empties
 * the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EntertainmentPack
{
    /// <summary>Embedded artwork, loaded once and shared by all disk puzzles.</summary>
    static class DiskArt
    {
        static readonly Dictionary<string, Texture2D> textures =
            new Dictionary<string, Texture2D>();

        internal static Texture2D Get(string name)
        {
            if (textures.TryGetValue(name, out Texture2D cached)) return cached;
            // The name is placed between a fixed resource prefix and a .png suffix; a missing
            // resource throws FileNotFoundException.
            string resource = "EntertainmentPack.DiskArt." + name + ".png";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource) ??
                   throw new FileNotFoundException("Missing disk artwork: " + name))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                // The 2×2 size is only a starting size, because LoadImage resizes the texture.
                // Point filtering and clamping keep pixel art sharp at the edges.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                // Passing true marks the texture non-readable after the upload.
                if (!ImageConversion.LoadImage(texture, memory.ToArray(), true))
                    throw new InvalidDataException("Invalid disk artwork: " + name);
                // Only textures that loaded successfully are cached, so a failed name is retried
                // on the next call.
                textures.Add(name, texture);
                return texture;
            }
        }

        internal static void Draw(Rect rect, string name)
        {
            GUI.DrawTexture(rect, Get(name));
        }

        internal static void Dispose()
        {
            foreach (Texture2D texture in textures.Values) UnityEngine.Object.Destroy(texture);
            textures.Clear();
        }
    }
}
