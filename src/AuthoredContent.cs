/*
 * Reads JSON design packs embedded as assembly resources and validates each one. It registers each
 * pack's microgames and browser pages with their catalogs and keeps its base64 images so they can
 * be decoded into textures only when needed. Load walks the resources in ordinal name order, so
 * when two packs clash on an ID, slot or address, the earlier-sorted pack wins and the later one
 * is rejected before anything from it is registered. A rejected pack only produces a log line, and
 * the games that did load are handed to Microgames in a single call at the end. Texture caches
 * decoded images, and misses too, by "packId/assetId"; Dispose destroys the cached textures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace EntertainmentPack
{
    /// <summary>
    /// Loads compiled designs from this assembly's embedded resources.
    /// </summary>
    internal static class AuthoredContent
    {
        /// <summary>
        /// Keyed "packId/assetId"; Load fills it and Texture reads it.
        /// </summary>
        internal static readonly Dictionary<string, AuthorAsset> Assets = new Dictionary<string, AuthorAsset>();
        /// <summary>
        /// Decoded textures under the same key; a null value records a key that was unknown or
        /// failed to decode, so it is never retried.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        internal static void Load(Action<string> log)
        {
            System.Reflection.Assembly self = typeof(Plugin).Assembly;
            // Pack IDs accepted so far in this load, used to reject a later pack that reuses one.
            HashSet<string> packs = new HashSet<string>();
            // Slots of the games that registered, passed to Microgames.AddAuthored once every pack
            // has been tried.
            List<MicrogameKind> loadedGames = new List<MicrogameKind>();
            List<string> designs = new List<string>();
            foreach (string name in self.GetManifestResourceNames())
            {
                if (name.StartsWith("EntertainmentPack.Authored.", StringComparison.Ordinal))
                {
                    designs.Add(name);
                }
            }
            // Ordinal sorting makes the load order, and so which of two conflicting packs wins,
            // independent of the order the resources are listed in.
            designs.Sort(StringComparer.Ordinal);
            foreach (string name in designs)
            {
                try
                {
                    using (Stream stream = self.GetManifestResourceStream(name))
                    {
                        // The size cap is checked on the stream length before reading, so an
                        // oversized resource is never read into a string.
                        if (stream.Length > 12 * 1024 * 1024)
                        {
                            throw new InvalidDataException("Design exceeds 12 MB.");
                        }
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            AuthorPack pack = JsonUtility.FromJson<AuthorPack>(reader.ReadToEnd());
                            // Rewrites a non-empty image reference from "assetId" to
                            // "packId/assetId" to match the Assets key, e.g. "logo" in pack
                            // "retro" becomes "retro/logo". It runs only after validation, which
                            // checks references against the unprefixed asset IDs.
                            System.Action<AuthorElement[]> prefixImages = elements =>
                            {
                                foreach (AuthorElement element in elements)
                                {
                                    if (element.image.Length > 0)
                                    {
                                        element.image = pack.id + "/" + element.image;
                                    }
                                }
                            };
                            // Validate returns an empty string on success; any other text becomes
                            // the logged reason for skipping.
                            string invalid = AuthoredRules.Validate(pack);
                            if (invalid.Length > 0)
                            {
                                throw new InvalidDataException(invalid);
                            }
                            // The pack-ID, slot and address conflict checks all run before any
                            // registration below.
                            if (packs.Contains(pack.id))
                            {
                                throw new InvalidDataException("Duplicate design ID.");
                            }
                            foreach (AuthorGame game in pack.games)
                            {
                                if (AuthoredCatalog.Game(game.slot) != null)
                                {
                                    throw new InvalidDataException("Microgame slot is already used: " + game.slot);
                                }
                            }
                            foreach (AuthorPage page in pack.pages)
                            {
                                if (BrowserPages.Find(page.address) != null)
                                {
                                    throw new InvalidDataException("Website address is already registered: " + page.address);
                                }
                            }
                            packs.Add(pack.id);
                            foreach (AuthorAsset asset in pack.assets)
                            {
                                Assets.Add(pack.id + "/" + asset.id, asset);
                            }
                            foreach (AuthorGame game in pack.games)
                            {
                                prefixImages(game.elements);
                                AuthoredCatalog.Register(game);
                                // Validation keeps slots in 128–223, so the byte cast does not
                                // change the value.
                                loadedGames.Add((MicrogameKind)(byte)game.slot);
                            }
                            foreach (AuthorPage page in pack.pages)
                            {
                                prefixImages(page.elements);
                                WebAction service;
                                // A name that fails to parse leaves the enum's default value;
                                // validation has already limited it to None, EShop, MarketBuying
                                // or MarketSelling.
                                Enum.TryParse(page.service, out service);
                                BrowserPages.Register(new WebPage(page.address, page.title, page.title, Array.Empty<string>(), Array.Empty<WebLink>(), WebTemplate.Authored, service, page));
                                // Each loaded page also gets a home-page link labelled with its
                                // title.
                                BrowserPages.AddHomeLink(new WebLink(page.title, page.address));
                            }
                            log("Loaded compiled design " + pack.name + ": " + pack.pages.Length + " pages, " + pack.games.Length + " games.");
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any exception, whether from JSON, validation, a conflict or registration,
                    // skips only this design; later designs still load.
                    log("Skipped compiled design " + name + ": " + exception.Message);
                }
            }
            // Runs once after the loop even if nothing loaded, in which case the array is empty.
            Microgames.AddAuthored(loadedGames.ToArray());
        }

        /// <summary>
        /// Returns the decoded texture for a "packId/assetId" key. It returns null when the asset
        /// is unknown, does not decode as an image, or is wider or taller than 2048 pixels. Each
        /// key is decoded at most once.
        /// </summary>
        internal static Texture2D Texture(string id)
        {
            if (textures.TryGetValue(id, out Texture2D loaded))
            {
                return loaded;
            }
            // The null placeholder is stored first, so every early return below leaves a cached
            // miss.
            textures[id] = null;
            if (!Assets.TryGetValue(id, out AuthorAsset asset))
            {
                return null;
            }
            // The 2×2 size is only a starting size, because LoadImage resizes the texture to the
            // image; point filtering and clamping keep hard pixel edges.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            try
            {
                // Passing true to LoadImage makes the texture non-readable after upload; images
                // that decode but exceed 2048 in either side are discarded.
                if (!texture.LoadImage(Convert.FromBase64String(asset.data), true) || texture.width > 2048 || texture.height > 2048)
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                textures[id] = texture;
                return texture;
            }
            catch
            {
                // A base64 or decode exception also destroys the half-built texture, so no Unity
                // object is left behind.
                UnityEngine.Object.Destroy(texture);
                return null;
            }
        }

        /// <summary>
        /// Destroys every cached texture and empties the cache; the null placeholders fail the
        /// Unity truth test and are skipped. Assets is kept, so a later Texture call decodes again.
        /// </summary>
        internal static void Dispose()
        {
            foreach (Texture2D texture in textures.Values)
            {
                if (texture)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
            textures.Clear();
        }
    }
}
