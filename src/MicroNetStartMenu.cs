/*
 * Holds deterministic puzzle boards and store data for the in-game desktop. Each board picks its
 * target with System.Random from a seed, so the same seed always gives the same target. Click,
 * Flippers and Step return 1 for success, -1 for failure and 0 otherwise. StartMenuLayout scales a
 * 640×480 desktop design to the screen, and DesktopStore filters its fixed product list by browser
 * address and registers one page per category.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EntertainmentPack
{
    public static class StartMenuLayout
    {
        public const float DesktopWidth = 640f;
        public const float DesktopHeight = 480f;
        public const float TaskbarY = 463f;
        public const float MenuWidth = 189f;
        public const float MenuHeight = 444f;
        public const float MenuDensity = 1f / 1.5f;
        /// <summary>
        /// The width over 640, times 2/3: a width of 1920 gives 3 × 2/3 = 2.
        /// </summary>
        public static float ScaleX(float width) => width / DesktopWidth * MenuDensity;
        public static float ScaleY(float height) => height / DesktopHeight * MenuDensity;
        /// <summary>
        /// Places the menu so that its scaled bottom sits on the scaled taskbar line. For a height
        /// of 1080: 2.25 × 463 = 1041.75, minus 444 × 1.5 = 666, so top + 375.75.
        /// </summary>
        public static float Top(float top, float height) =>
            top + height / DesktopHeight * TaskbarY - MenuHeight * ScaleY(height);
        /// <summary>
        /// Slots are 35 units apart starting at 117: slot 0 is at 117 and slot 5 at 292.
        /// </summary>
        public static float SlotY(int slot) => 117 + slot * 35;
    }

    /// <summary>Deterministic target and last-click bookkeeping for Find Me.</summary>
    public sealed class StartMenuBoard
    {
        public const int Slots = 6;
        public readonly int Target;
        public bool Open;
        public int Chosen = -1;

        /// <summary>
        /// Target is a slot index from 0 to 5.
        /// </summary>
        public StartMenuBoard(int seed) { Target = new System.Random(seed).Next(Slots); }

        /// <summary>Code 0 toggles the launcher, 1-6 selects Start.</summary>
        public int Click(int code)
        {
            // Code 0 flips Open. A selection does not close the menu, and selections while it is
            // closed or out of range are ignored.
            if (code == 0) { Open = !Open; return 0; }
            if (!Open || code < 1 || code > Slots) return 0;
            // Wrong choices are recorded too, so Chosen is always the last accepted slot.
            Chosen = code - 1;
            return Chosen == Target ? 1 : -1;
        }
    }

    /// <summary>Deterministic target, selected color and last-fill bookkeeping for Fill Me.</summary>
    public sealed class PaintBoard
    {
        /// <summary>Target palette in puzzle display and logic order.</summary>
        public static readonly string[] Names =
            {"RED", "YELLOW", "LIME", "CYAN", "BLUE", "MAGENTA"};
        /// <summary>
        /// Parallel to Names by index.
        /// </summary>
        public static readonly int[] Colors =
            {0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF};
        public readonly int Target;
        public bool Bucket;
        public int Selected = -1, Fill = -1;

        public PaintBoard(int seed) { Target = new System.Random(seed).Next(Names.Length); }

        /// <summary>Code 0 opens, 1 closes, 10+n selects a color, 2 bucket-clicks.</summary>
        public int Click(int code)
        {
            // Selected persists across opening and closing. A bucket click counts only while the
            // bucket is on and a color has been chosen; Fill then records that color.
            if (code == 0) { Bucket = true; return 0; }
            if (code == 1) { Bucket = false; return 0; }
            if (code >= 10 && code < 10 + Names.Length) { Selected = code - 10; return 0; }
            if (code != 2 || !Bucket || Selected < 0) return 0;
            Fill = Selected;
            return Fill == Target ? 1 : -1;
        }
    }

    /// <summary>Deterministic route and flipper bookkeeping for Pinball Wizard.</summary>
    public sealed class PinballBoard
    {
        /// <summary>
        /// At speed 1, contact comes at 1.2 + 3.1 = 4.3 s, and presses from 4.0 to 4.6 s fall
        /// inside the window. At speed 2, contact moves to 2.75 s.
        /// </summary>
        public const float LaunchSeconds = 1.2f, TravelSeconds = 3.1f, HalfWindow = 0.3f;
        public const int RouteCount = 6;
        public readonly int Route, NeededMask;
        public float Left, Right;
        public int Outcome;
        float age, previewAge, finishX, finishY;
        public float ContactAt => LaunchSeconds + TravelSeconds / speed;
        public float X = 0.88f, Y = 0.90f;
        float speed = 1f;
        bool armed;
        readonly float[] pathX, pathY, lengths;
        readonly float length;

        // Base path per pair of routes; right-flipper routes are mirrored.
        static readonly float[][] RoutesX =
            {new[] {.82f, .70f, .38f, .17f, .22f, .36f}, new[] {.82f, .61f, .49f, .29f, .30f, .36f},
             new[] {.82f, .40f, .20f, .73f, .72f, .36f}};
        static readonly float[][] RoutesY =
            {new[] {.12f, .08f, .18f, .39f, .61f, .89f}, new[] {.12f, .17f, .24f, .37f, .62f, .89f},
             new[] {.12f, .12f, .28f, .42f, .64f, .89f}};

        public PinballBoard(int seed)
        {
            // Even routes need the left flipper (mask 1) and odd routes the right one (mask 2).
            // Route / 2 picks one of three base paths.
            Route = new System.Random(seed).Next(RouteCount); NeededMask = Route % 2 == 0 ? 1 : 2;
            pathX = (float[])RoutesX[Route / 2].Clone(); pathY = (float[])RoutesY[Route / 2].Clone();
            // Mirroring starts at index 1, so both sides keep the same launch exit at x = .82.
            if (NeededMask == 2) for (int i = 1; i < pathX.Length; i++) pathX[i] = 1 - pathX[i];
            lengths = new float[pathX.Length];
            // lengths[i] is the cumulative path length up to point i, and length is the total;
            // Position uses them to walk the polyline at a steady speed.
            for (int i = 1; i < pathX.Length; i++)
            {
                float dx = pathX[i] - pathX[i - 1], dy = pathY[i] - pathY[i - 1];
                lengths[i] = lengths[i - 1] + (float)Math.Sqrt(dx * dx + dy * dy);
            }
            length = lengths[lengths.Length - 1];
        }

        public int Flippers(int mask)
        {
            // Any valid press animates its flipper for 0.18 s. Using the wrong flipper or pressing
            // outside the window returns 0 and never fails the board.
            if (Outcome != 0 || mask < 1 || mask > 3) return 0;
            if ((mask & 1) != 0) Left = 0.18f;
            if ((mask & 2) != 0) Right = 0.18f;
            if ((mask & NeededMask) == 0 || Math.Abs(age - ContactAt) > HalfWindow) return 0;
            armed = true;
            // An early press inside the window arms the board and holds the needed flipper up
            // until contact plus 0.18 s. With age 4.1 and contact at 4.3 this gives 0.38. A press
            // at or after contact wins immediately.
            if (NeededMask == 1) Left = Math.Max(Left, ContactAt - age + 0.18f);
            else Right = Math.Max(Right, ContactAt - age + 0.18f);
            return age >= ContactAt ? Finish(1) : 0;
        }

        public int Step(float seconds, float movementSpeed = 1f)
        {
            // A finished board keeps reporting its outcome. Zero, negative, NaN or infinite steps
            // change nothing.
            if (Outcome != 0) return Outcome;
            if (seconds <= 0 || float.IsNaN(seconds) || float.IsInfinity(seconds)) return 0;
            // Speed is refreshed every step, so ContactAt can move while the ball is in flight; it
            // is floored at 0.1.
            speed = Math.Max(.1f, movementSpeed);
            age += seconds;
            Left = Math.Max(0, Left - seconds);
            Right = Math.Max(0, Right - seconds);
            Position();
            if (armed && age >= ContactAt) return Finish(1);
            // Without an armed press, the board fails as soon as age passes the end of the window.
            if (age > ContactAt + HalfWindow) return Finish(-1);
            return 0;
        }

        static float Clamp(float value) { return Math.Max(0, Math.Min(1, value)); }
        static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        void Position()
        {
            // During launch the ball moves in a straight line from (.88, .90) to (.82, .12).
            if (age < LaunchSeconds)
            {
                float t = Clamp(age / LaunchSeconds);
                X = Lerp(.88f, .82f, t); Y = Lerp(.90f, .12f, t); return;
            }
            // Travel time is scaled by speed and clamped to the path end, and the containing
            // segment is then interpolated. After contact, Y slides from .89 toward .96 across the
            // half window.
            float distance = Clamp((age - LaunchSeconds) * speed / TravelSeconds) * length;
            for (int i = 1; i < pathX.Length; i++)
                if (distance <= lengths[i] || i == pathX.Length - 1)
                {
                    float t = Clamp((distance - lengths[i - 1]) / (lengths[i] - lengths[i - 1]));
                    X = Lerp(pathX[i - 1], pathX[i], t); Y = Lerp(pathY[i - 1], pathY[i], t);
                    break;
                }
            if (age > ContactAt) Y = Lerp(.89f, .96f, Clamp((age - ContactAt) / HalfWindow));
        }

        int Finish(int outcome)
        {
            // The finish position is kept as the start point of the post-game preview.
            Outcome = outcome; finishX = X; finishY = Y; previewAge = 0;
            return outcome;
        }

        /// <summary>
        /// After completion or failure, keep motion continuous and bounded.
        /// Victory arcs into the selected gap; failure completes a shortened
        /// straight drain rather than resetting the ball to its launcher.
        /// </summary>
        public void AdvancePreview(float seconds)
        {
            if (Outcome == 0) return;
            previewAge += Math.Max(0, seconds);
            Left = Math.Max(0, Left - seconds); Right = Math.Max(0, Right - seconds);
            // Both preview motions finish after 0.45 s because t is clamped. A win follows a
            // quadratic curve through (.5, .48) to the gap on the needed side at y .24. A loss
            // moves straight to (.5, 1.08), below the board.
            float t = Clamp(previewAge / .45f);
            if (Outcome > 0)
            {
                float targetX = NeededMask == 1 ? .45f : .56f;
                X = (1 - t) * (1 - t) * finishX + 2 * (1 - t) * t * .5f + t * t * targetX;
                Y = (1 - t) * (1 - t) * finishY + 2 * (1 - t) * t * .48f + t * t * .24f;
            }
            else { X = Lerp(finishX, .5f, t); Y = Lerp(finishY, 1.08f, t); }
        }
    }
    /// <summary>Desktop Depot listing data.</summary>
    public sealed class DesktopProduct
    {
        public string Name { get; }
        public string Description { get; }
        /// <summary>
        /// Category indexes DesktopStore.Categories, using values from 1 to 4.
        /// </summary>
        public int Category { get; }
        public string Color { get; }

        public DesktopProduct(string name, string description, int category, string color)
        {
            Name = name; Description = description; Category = category; Color = color;
        }
    }

    /// <summary>Static Desktop Depot inventory and its browser pages.</summary>
    public static class DesktopStore
    {
        public const string Home = "http://desktopdepot.micro/";
        /// <summary>
        /// Categories and Addresses are parallel, and index 0 lists every product.
        /// </summary>
        public static readonly string[] Categories = {
            "ALL PRODUCTS", "CURSORS", "TOOLBARS", "ANTI-VIRUS", "BONUSES"
        };
        public static readonly string[] Addresses = {
            Home, "http://desktopdepot.micro/cursors", "http://desktopdepot.micro/toolbars",
            "http://desktopdepot.micro/antivirus", "http://desktopdepot.micro/bonuses"
        };
        public static readonly DesktopProduct[] Products = {
            new DesktopProduct("CLASSIC TEAL", "A fresh coat of teal for your trusty pointer.", 1, "#128C8C"),
            new DesktopProduct("PRECISION POINTER", "A crisp purple pointer for the detail-oriented desktop.", 1, "#6F43A8"),
            new DesktopProduct("GOLD STANDARD", "Give every click a little extra shine.", 1, "#BD8D14"),
            new DesktopProduct("NIGHT SHIFT", "A midnight-blue look for MICRO-EXPLORER.", 2, "#192E69"),
            new DesktopProduct("CANDY BAR", "A pink-and-purple toolbar makeover.", 2, "#AC438E"),
            new DesktopProduct("SYSTEM CLASSIC", "The familiar gray desktop, dressed for the web.", 2, "#687681"),
            new DesktopProduct("PETRICHOR DEFENDER", "Desktop protection for life on an anomalous planet.", 3, "#168556"),
            new DesktopProduct("VOIDWALL 98", "Keep suspicious signals on the other side of the screen.", 3, "#8149AB"),
            new DesktopProduct("BONZI-B-GONE", "For those unexpected purple pop-ups.", 3, "#B34C44"),
            new DesktopProduct("SECOND CHANCE", "An emergency backup for a difficult microgame.", 4, "#318C78"),
            new DesktopProduct("TIME BUFFER", "A little breathing room for a busy desktop.", 4, "#346AB2"),
            new DesktopProduct("GOLDEN CACHE", "Something shiny tucked away for a rainy stage.", 4, "#A48015")
        };

        public static int Category(string address)
        {
            // Addresses are normalized and compared case-insensitively; an unknown address falls
            // back to 0 and so lists every product.
            string normalized = BrowserPages.Normalize(address);
            for (int i = 0; i < Addresses.Length; i++)
                if (string.Equals(normalized, BrowserPages.Normalize(Addresses[i]),
                    StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }

        public static DesktopProduct[] Listings(string address)
        {
            int category = Category(address);
            var list = new List<DesktopProduct>();
            // Filtering keeps the inventory order; the cursors address, for example, yields its
            // three cursor products.
            foreach (DesktopProduct product in Products) if (category == 0 || product.Category == category) list.Add(product);
            return list.ToArray();
        }

        internal static void RegisterPages()
        {
            // Every page shares one link list: one link per category plus a link back to the home
            // page.
            var links = new List<WebLink>();
            for (int i = 0; i < Addresses.Length; i++) links.Add(new WebLink(Categories[i], Addresses[i]));
            links.Add(new WebLink("BACK TO MICRO-NET", "http://home.micro/"));
            // The home page gets the plain title, and each category page adds its category name as
            // a suffix.
            for (int i = 0; i < Addresses.Length; i++)
                BrowserPages.Register(new WebPage(Addresses[i],
                    "DESKTOP DEPOT" + (i == 0 ? "" : " - " + Categories[i]), Categories[i],
                    Array.Empty<string>(), links.ToArray(), WebTemplate.DesktopStore, WebAction.None, null));
        }
    }
}
