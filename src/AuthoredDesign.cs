/*
 * Defines the JSON shape of an authored design pack: its pages, microgames, scene elements and
 * base64 images. The field initializers are the defaults JsonUtility leaves in place when a field
 * is absent. AuthoredRules checks a pack against fixed limits and supplies the overlap and
 * bouncing-motion math used during play. Validate checks images first, then pages, then games,
 * because element image references are matched against the image IDs collected in the first pass.
 * It returns the first failure message, or an empty string when the pack passes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EntertainmentPack
{
    [Serializable]
    public sealed class AuthorPack
    {
        /// <summary>
        /// Only schema 1 passes validation.
        /// </summary>
        public int schema = 1;
        public string id = "";
        public string name = "";
        public AuthorPage[] pages = Array.Empty<AuthorPage>();
        public AuthorGame[] games = Array.Empty<AuthorGame>();
        public AuthorAsset[] assets = Array.Empty<AuthorAsset>();
    }
    [Serializable]
    public sealed class AuthorAsset { public string id = "", data = ""; }
    [Serializable]
    public sealed class AuthorPage
    {
        public string address = "", title = "", background = "#ffffff", service = "None";
        /// <summary>
        /// Canvas height in pixels, allowed 360–2400; width is fixed at 800, and elements must fit
        /// inside both.
        /// </summary>
        public int height = 500;
        public AuthorElement[] elements = Array.Empty<AuthorElement>();
    }
    [Serializable]
    public sealed class AuthorGame
    {
        /// <summary>
        /// The slot must be 128–223 and unique across all loaded packs; mode must be click,
        /// sequence, move or survive.
        /// </summary>
        public int slot = 128; public string title = "", command = "CLICK!", mode = "click", background = "#008080";
        /// <summary>
        /// Validation limits seconds to 2–30 and speed to 20–400; Step moves the player speed
        /// canvas units per second at full input.
        /// </summary>
        public float seconds = 8, speed = 170;
        public AuthorElement[] elements = Array.Empty<AuthorElement>();
    }
    [Serializable]
    public sealed class AuthorElement
    {
        public string id = "", kind = "box", label = "", color = "#ffffff", image = "", target = "";
        /// <summary>
        /// Position and size are canvas units with x+w ≤ 800 and y+h ≤ the canvas height; vx and vy
        /// are bounce velocities of magnitude at most 400.
        /// </summary>
        public float x, y, w = 100, h = 40, vx, vy; public int font = 16;
    }

    /// <summary>
    /// Shared validation used by both the in-client designer and runtime loader.
    /// </summary>
    public static class AuthoredRules
    {
        /// <summary>
        /// Accepts 1–48 characters of letters, digits, '-', '_' and '.'; char.IsLetterOrDigit also
        /// admits non-ASCII letters and digits.
        /// </summary>
        public static bool Identifier(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 48) { return false; }
            foreach (char c in id) { if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.') { return false; } }
            return true;
        }
        /// <summary>
        /// Accepts only the "#rrggbb" form: exactly seven characters, '#' followed by six hex
        /// digits of either case.
        /// </summary>
        public static bool Hex(string value)
        {
            if (value == null || value.Length != 7 || value[0] != '#') { return false; }
            for (int i = 1; i < 7; i++) { if (!Uri.IsHexDigit(value[i])) { return false; } }
            return true;
        }
        /// <summary>
        /// NaN fails every range comparison below, so without this check it would pass them;
        /// infinities are rejected here too.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        public static string Validate(AuthorPack pack)
        {
            if (pack == null || pack.schema != 1 || !Identifier(pack.id) || string.IsNullOrWhiteSpace(pack.name) || pack.name.Length > 80)
            { return "Pack requires schema 1, an ID and a name (up to 80 characters)."; }
            if (pack.pages == null || pack.games == null || pack.assets == null || pack.pages.Length > 24 || pack.games.Length > 32 || pack.assets.Length > 32)
            { return "Pack limits: 24 pages, 32 games and 32 images."; }
            // Filled by the images loop before any scene is checked, so element references resolve
            // only against this pack's unprefixed asset IDs.
            HashSet<string> assets = new HashSet<string>();
            // Checks one scene against a canvas 800 wide and height tall. Game scenes allow
            // target, hazard, player and goal, page scenes allow link, and both allow box, text
            // and image. Element IDs need to be unique only within one scene.
            System.Func<AuthorElement[], int, bool, string> validateElements = delegate (AuthorElement[] rows, int height, bool game)
            {
                if (rows == null || rows.Length > 48) { return "Each scene supports at most 48 elements."; }
                HashSet<string> ids = new HashSet<string>();
                foreach (AuthorElement e in rows)
                {
                    if (e == null || !Identifier(e.id) || !ids.Add(e.id) || !Hex(e.color) || e.label == null || e.label.Length > 1000 || e.image == null || e.target == null)
                    { return "Elements require unique IDs, valid colors and bounded text."; }
                    // Example: on the 360-high game canvas, an element at y 330 with h 40 fails
                    // because 330 + 40 = 370 > 360.
                    if (!Finite(e.x) || !Finite(e.y) || !Finite(e.w) || !Finite(e.h) || !Finite(e.vx) || !Finite(e.vy) ||
                        e.x < 0 || e.y < 0 || e.w < 8 || e.h < 8 || e.x + e.w > 800 || e.y + e.h > height ||
                        Math.Abs(e.vx) > 400 || Math.Abs(e.vy) > 400 || e.font < 8 || e.font > 52)
                    { return "Elements must fit the canvas; font 8–52 and velocity -400–400."; }
                    if (e.image.Length > 0 && !assets.Contains(e.image)) { return "An element refers to a missing image."; }
                    bool shared = e.kind == "box" || e.kind == "text" || e.kind == "image";
                    bool gameOnly = e.kind == "target" || e.kind == "hazard" || e.kind == "player" || e.kind == "goal";
                    if (!shared && !(game ? gameOnly : e.kind == "link")) { return "Unsupported element type."; }
                    // A link target is accepted only when BrowserPages.Normalize returns a
                    // non-empty address for it.
                    if (e.kind == "link" && BrowserPages.Normalize(e.target).Length == 0)
                    { return "Links require an http(s) address for a registered in-game page."; }
                    if (e.kind == "image" && e.image.Length == 0) { return "Image elements require an image."; }
                }
                return "";
            };
            foreach (AuthorAsset asset in pack.assets)
            {
                // 1,400,000 base64 characters decode to at most 1,050,000 bytes, which is the
                // roughly 1 MB limit in the message.
                if (asset == null || !Identifier(asset.id) || !assets.Add(asset.id) || string.IsNullOrEmpty(asset.data) || asset.data.Length > 1400000)
                { return "Images need unique IDs and must be below 1 MB each."; }
                // This only proves the text is base64; whether it holds a usable image is found
                // later, when Texture decodes it.
                try { Convert.FromBase64String(asset.data); }
                catch (FormatException) { return "Invalid image base64."; }
            }
            // Addresses are compared after normalization and ignoring case, within this pack only;
            // clashes with other packs are caught while loading.
            HashSet<string> pageAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<int> slots = new HashSet<int>();
            foreach (AuthorPage page in pack.pages)
            {
                if (page == null || string.IsNullOrWhiteSpace(page.title) || page.title.Length > 80 || !Hex(page.background) || page.height < 360 || page.height > 2400)
                { return "Pages require a title, valid background and height 360–2400."; }
                string address = BrowserPages.Normalize(page.address);
                if (address.Length == 0 || !pageAddresses.Add(address) || (page.service != "None" && page.service != "EShop" && page.service != "MarketBuying" && page.service != "MarketSelling"))
                { return "Pages require unique addresses and a supported service."; }
                string invalid = validateElements(page.elements, page.height, false);
                if (invalid.Length > 0) { return invalid; }
            }
            foreach (AuthorGame game in pack.games)
            {
                // Slot uniqueness here covers only this pack; the loader also checks it against
                // slots already registered.
                if (game == null || game.slot < 128 || game.slot > 223 || !slots.Add(game.slot) || string.IsNullOrWhiteSpace(game.title) || game.title.Length > 80 || string.IsNullOrWhiteSpace(game.command) || game.command.Length > 20 || !Hex(game.background) || !Finite(game.seconds) || game.seconds < 2 || game.seconds > 30 || !Finite(game.speed) || game.speed < 20 || game.speed > 400)
                { return "Games require a unique slot 128–223, title, short cue, duration 2–30 and speed 20–400."; }
                if (game.mode != "click" && game.mode != "sequence" && game.mode != "move" && game.mode != "survive") { return "Unsupported microgame template."; }
                string invalid = validateElements(game.elements, 360, true);
                if (invalid.Length > 0) { return invalid; }
                // Counting happens after element validation, so every element here is non-null and
                // of a supported kind.
                int targets = 0, players = 0, goals = 0, hazards = 0;
                foreach (AuthorElement e in game.elements)
                { if (e.kind == "target") { targets++; } if (e.kind == "player") { players++; } if (e.kind == "goal") { goals++; } if (e.kind == "hazard") { hazards++; } }
                if ((game.mode == "click" || game.mode == "sequence") && targets == 0) { return "Click games need at least one target."; }
                if ((game.mode == "move" || game.mode == "survive") && players != 1) { return "Movement games need exactly one player."; }
                if (game.mode == "move" && goals == 0) { return "Reach-the-goal games need a goal."; }
                if (game.mode == "survive" && hazards == 0) { return "Survival games need a hazard."; }
                // Only the player's start rectangle is tested: it may not touch a hazard, and in
                // move mode it may not touch a goal; a goal overlapping the player is allowed in
                // other modes.
                foreach (AuthorElement player in game.elements)
                {
                    if (player.kind != "player") { continue; }
                    foreach (AuthorElement other in game.elements)
                    {
                        if ((other.kind == "hazard" || (game.mode == "move" && other.kind == "goal")) &&
                            Overlaps(player.x, player.y, player.w, player.h, other.x, other.y, other.w, other.h))
                        { return "The player must start clear of hazards and goals."; }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Strict comparisons mean rectangles that only share an edge do not overlap, e.g. x 0 w 10
        /// against bx 10 fails 10 &gt; 10.
        /// </summary>
        public static bool Overlaps(float x, float y, float w, float h, float bx, float by, float bw, float bh)
        { return x < bx + bw && x + w > bx && y < by + bh && y + h > by; }
        /// <summary>
        /// Bounces a coordinate between 0 and extent as a triangle wave of period 2 × extent by
        /// folding the unbounded start + velocity × time back into range. Example: start 100,
        /// velocity 50, time 10, extent 500 gives 600 mod 1000 = 600, which is above 500, so the
        /// result is 1000 − 600 = 400. A non-positive extent pins the result to 0.
        /// </summary>
        public static float Position(float start, float velocity, float time, float extent)
        {
            if (extent <= 0) { return 0; }
            float cycle = (start + velocity * time) % (extent * 2);
            // C# % keeps the dividend's sign, so negative motion gives a negative remainder that
            // is shifted up by one period.
            if (cycle < 0) { cycle += extent * 2; }
            return cycle <= extent ? cycle : extent * 2 - cycle;
        }
    }
}
