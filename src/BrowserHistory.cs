/*
 * Defines the pages of an in-game browser and the back/forward history over them. BrowserPages
 * fills a static table in its static constructor, keyed by Normalize so that different spellings
 * of one address reach one entry. Find is the lookup used both by callers and by
 * BrowserHistory.Navigate. WebPage copies its paragraph and link arrays, and pages are replaced
 * rather than edited, as AddHomeLink does. BrowserHistory stores only normalized addresses and
 * keeps at most 64 of them.
 */
using System;
using System.Collections.Generic;
namespace EntertainmentPack
{
    public sealed class WebLink
    {
        public string Label { get; private set; }
        public string Address { get; private set; }
        public WebLink(string label, string address) { Label = label; Address = address; }
    }
    public sealed class WebPage
    {
        public string Address { get; private set; }
        public string Title { get; private set; }
        public string Heading { get; private set; }
        public string[] Paragraphs { get; private set; }
        public WebLink[] Links { get; private set; }
        public WebTemplate Template { get; private set; }
        public WebAction Action { get; private set; }
        public AuthorPage Layout { get; private set; }
        /// <summary>
        /// The clones are shallow: the page gets its own arrays but shares the WebLink objects,
        /// whose setters are private.
        /// </summary>
        public WebPage(string address, string title, string heading, string[] paragraphs, WebLink[] links, WebTemplate template = WebTemplate.Article, WebAction action = WebAction.None, AuthorPage layout = null) { Address = address; Title = title; Heading = heading; Paragraphs = (string[])paragraphs.Clone(); Links = (WebLink[])links.Clone(); Template = template; Action = action; Layout = layout; }
    }
    public static class BrowserPages
    {
        /// <summary>
        /// These constants end in "/", but lookups go through Normalize, which trims it.
        /// </summary>
        public const string Home = "http://home.micro/", Bank = "http://bankofaurelionite.micro/", Drones = "http://drones-r-us.micro/";
        /// <summary>
        /// OrdinalIgnoreCase lets a path that differs only in case reach the same page; Uri parsing
        /// in Normalize already lowercases scheme and host.
        /// </summary>
        private static readonly Dictionary<string, WebPage> pages = new Dictionary<string, WebPage>(StringComparer.OrdinalIgnoreCase);
        static BrowserPages()
        {
            Register(new WebPage(Home, "MICRO-NET", "WELCOME TO MICRO-NET",
                new[] { "YOUR WINDOW TO PETRICHOR V.", "Browse the directory below. Click an underlined link to visit a site." },
                new[] {
                    new WebLink("EBAYZAAR - ITEM MARKET", "http://ebayzaar.micro/"), new WebLink("BANK OF AURELIONITE - ACCOUNTS", Bank),
                    new WebLink("DRONES-R-US - AIR SUPPORT", Drones), new WebLink("DESKTOP DEPOT - CURSORS & UPGRADES", "http://desktopdepot.micro/"),
                    new WebLink("BONZI ONLINE - E-SHOP", "http://bonzi.micro/"), new WebLink("SURVIVOR'S FIELD GUIDE", "http://guide.micro/"), new WebLink("MICROGAME LIBRARY", "http://games.micro/"),
                    new WebLink("ABOUT MICRO-NET", "http://home.micro/about")
                }, WebTemplate.Directory));
            Register(new WebPage("http://ebayzaar.micro/", "EBAYZAAR", "ebayzaar", new[] { "BUYING AND SELLING ON PETRICHOR V.", "Find a buyer for your items, or browse items for sale. Each listing trades one item and lasts until it is completed or the stage ends." },
                new[] { new WebLink("SELL YOUR ITEMS", "http://ebayzaar.micro/buying"), new WebLink("BUY AN ITEM", "http://ebayzaar.micro/selling"), new WebLink("BACK TO MICRO-NET", Home) }, WebTemplate.Marketplace));
            Register(new WebPage("http://ebayzaar.micro/buying", "EBAYZAAR - BUYING", "ebayzaar", new[] { "BUYING: These buyers want your items. Sell one copy to collect the listed DEBIT." }, new[] { new WebLink("EBAYZAAR HOME", "http://ebayzaar.micro/") }, WebTemplate.Marketplace, WebAction.MarketBuying));
            Register(new WebPage("http://ebayzaar.micro/selling", "EBAYZAAR - SELLING", "ebayzaar", new[] { "SELLING: Items offered for sale. Pay with DEBIT to add one directly to your inventory." }, new[] { new WebLink("EBAYZAAR HOME", "http://ebayzaar.micro/") }, WebTemplate.Marketplace, WebAction.MarketSelling));
            Register(new WebPage("http://bonzi.micro/", "BONZI ONLINE", "BONZI ONLINE",
                new[] { "Welcome to my little corner of the web! Ready to do a little shopping?",
                    "Win five ATTACK encounters to unlock an E-SHOP visit. Shopping resets that counter. Shops close in the Bazaar and other noncombat realms." },
                new[] { new WebLink("BACK TO MICRO-NET", Home) }, WebTemplate.Shop, WebAction.EShop));
            Register(new WebPage("http://guide.micro/", "SURVIVOR'S FIELD GUIDE", "SURVIVOR'S FIELD GUIDE", new[] {
                "ATTACK: Win a microgame to defeat an enemy. Boss attacks need three wins in a row to deal one hit.",
                "INTEGRITY: Losing a microgame costs one Integrity. At zero, you die. Tougher Times can block a loss; both versions of Dio can revive you.",
                "SUPPORT: Help another player with a full heal, an item or a reboot. Full heals require a microgame win. Reboot costs one maximum Integrity.",
                "DEPLOY: Walk as ghost MUL-T. Primary attacks an enemy or uses the nearby object you aim at. Special returns to cursor mode.",
                "EVENTS: Use INTERACT > TELEPORT to start or progress events. TAB reveals the normal game HUD."
            }, new[] { new WebLink("MICROGAME LIBRARY", "http://games.micro/"), new WebLink("BACK TO MICRO-NET", Home) }));
            Register(new WebPage("http://games.micro/", "MICROGAME LIBRARY", "THE DESKTOP COLLECTION", new[] {
                "CURSOR PUZZLES: Taipei, Tut's Tomb, TetraVex, Pipe Dream and Minesweeper.",
                "MOVEMENT: Tetris uses A/D, S, W and Q/E. Rodent's Revenge and Chip's Challenge use WASD. SkiFree uses A/D or Q/E.",
                "DESKTOP: Launch Risk of Rain 2 from the Start menu, or choose Paint's bucket, the requested color and the canvas.",
                "QUICK REACTIONS: Bounce the pinball with A/D or Q/E. Complete Golf's card chain or beat the Blackjack dealer.",
                "CLIPPY: After losing Integrity, use Clippy's offer to hide that microgame. Paper Clips let him hide more."
            }, new[] { new WebLink("FIELD GUIDE", "http://guide.micro/"), new WebLink("BACK TO MICRO-NET", Home) }));
            Register(new WebPage("http://home.micro/about", "ABOUT MICRO-NET", "BEST VIEWED IN MICRO-EXPLORER", new[] {
                "A little network of in-game websites, styled after Internet Explorer on Windows 98.", "Every site is part of this mod. The directory, article and shop layouts are templates for future pages and interactions."
            }, new[] { new WebLink("BACK TO MICRO-NET", Home) }));
            // Runs between the built-in pages and the bank and drone pages. Because Register
            // refuses duplicates, the first registration for an address keeps it.
            DesktopStore.RegisterPages();
            Register(new WebPage(Bank, "BANK OF AURELIONITE", "BANK OF AURELIONITE", new string[0], new[] { new WebLink("DRONES-R-US", Drones), new WebLink("MICRO-NET HOME", Home) }, WebTemplate.Bank));
            Register(new WebPage(Drones, "DRONES-R-US", "DRONES-R-US", new string[0], new[] { new WebLink("BANK OF AURELIONITE", Bank), new WebLink("MICRO-NET HOME", Home) }, WebTemplate.Drones));
        }
        /// <summary>
        /// Returns false and leaves the table unchanged when the address is one Normalize rejects
        /// (empty key) or one that is already registered.
        /// </summary>
        public static bool Register(WebPage page) { var key = Normalize(page.Address); if (key.Length == 0 || pages.ContainsKey(key)) return false; pages.Add(key, page); return true; }
        /// <summary>
        /// Builds a new Home page with the link appended and overwrites the entry. Each call adds
        /// one more link, with no duplicate check.
        /// </summary>
        internal static void AddHomeLink(WebLink link) { var original = Find(Home); var links = new List<WebLink>(original.Links) { link }; pages[Normalize(Home)] = new WebPage(Home, original.Title, original.Heading, original.Paragraphs, links.ToArray(), original.Template); }
        public static string Normalize(string address) { Uri uri; if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || !string.IsNullOrEmpty(uri.UserInfo)) return ""; return uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + uri.Query; }
        /// <summary>
        /// An invalid address normalizes to "", which is never a key, so the lookup returns null.
        /// </summary>
        public static WebPage Find(string address) { WebPage page; return pages.TryGetValue(Normalize(address), out page) ? page : null; }
    }
    public sealed class BrowserHistory
    {
        private readonly List<string> addresses = new List<string>();
        /// <summary>
        /// A value of -1 means nothing has been visited yet, and Address then reports Home.
        /// </summary>
        private int current = -1;
        public string Address { get { return current < 0 ? BrowserPages.Home : addresses[current]; } }
        public bool CanBack { get { return current > 0; } }
        public bool CanForward { get { return current + 1 < addresses.Count; } }
        public bool Navigate(string address)
        {
            // Unknown addresses are refused with false and leave the history untouched.
            if (BrowserPages.Find(address) == null) return false;
            address = BrowserPages.Normalize(address);
            // Revisiting the page already shown is accepted without adding an entry or dropping
            // the pages ahead.
            if (current >= 0 && addresses[current] == address) return true;
            // Going somewhere new after Back discards the entries ahead of current.
            if (CanForward) addresses.RemoveRange(current + 1, addresses.Count - current - 1);
            addresses.Add(address); current = addresses.Count - 1;
            // With 64 entries and current at 63, a new visit makes 65 entries. The oldest is then
            // removed and current drops back to 63, still on the new page.
            if (addresses.Count > 64) { addresses.RemoveAt(0); current--; }
            return true;
        }
        /// <summary>
        /// Back and Forward move only within recorded entries and do nothing at either end.
        /// </summary>
        public void Back() { if (CanBack) current--; }
        public void Forward() { if (CanForward) current++; }
    }
}
