/*
 * Checks the mod's embedded assets against the raw manifest resources they come from. It covers a
 * texture loaded from a shipped PNG, the menu font's line measuring, and the Clippy mesh
 * rasterized into its portrait.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using EntertainmentPack;
using UnityEngine;
using Xunit;

public class AssetTests
{
    /// <summary>
    /// Reads a manifest resource of the mod's assembly fully into bytes; a wrong name gives a null
    /// stream, so CopyTo throws.
    /// </summary>
    static byte[] Resource(string name)
    {
        using var stream = typeof(DiskArt).Assembly.GetManifestResourceStream(name);
        using var memory = new MemoryStream(); stream.CopyTo(memory); return memory.ToArray();
    }

    [Fact]
    public void DiskArtLoadsRealSizeAndThrowsForMissingKey()
    {
        var png = Resource("EntertainmentPack.DiskArt.ms_sans_serif_1_11.png");
        // Reads a big-endian 32-bit integer; in a PNG the header chunk puts the width at byte 16
        // and the height at byte 20.
        int Big(int at) => png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
        var texture = DiskArt.Get("ms_sans_serif_1_11");
        Assert.Equal((Big(16), Big(20)), (texture.width, texture.height));
        // The second Get must return the same texture, so loaded art is cached per key.
        Assert.Same(texture, DiskArt.Get("ms_sans_serif_1_11"));
        Assert.Throws<FileNotFoundException>(() => DiskArt.Get("no_such_art"));
    }

    [Fact]
    public void MenuFontMeasuresAndWrapsWithShippedData()
    {
        // The shipped face is 11 px with 6 px advances; lines are 18/16 of the size apart.
        float line = 11 * 18f / 16f;
        Assert.Equal(line, MenuFont.Height("HELLO WORLD", 1000, 11), 3);
        Assert.Equal(2 * line, MenuFont.Height("HELLO WORLD", 40, 11), 3);
        // At 6 px per letter, twelve letters take 72 px and a 24 px width holds four, hence three
        // lines.
        Assert.Equal(3 * line, MenuFont.Height("ABCDEFGHIJKL", 24, 11), 3);
        Assert.Equal(2 * 22 * 18f / 16f, MenuFont.Height("HELLO WORLD", 80, 22), 3);
    }

    [Fact]
    public void ClippyPortraitRendersShippedMeshWithVisiblePixels()
    {
        var pixels = ClippyRasterizer.Render(Resource("EntertainmentPack.ClippyMesh"));
        // Pixels are RGBA, four bytes each, so byte 3 of each is alpha.
        int visible = Enumerable.Range(0, pixels.Length / 4).Count(i => pixels[i * 4 + 3] > 0);
        Assert.True(visible >= 100, visible + " visible pixels");
        var log = new StringWriter(); var console = Console.Out; Console.SetOut(log);
        // The portrait is made (and logged) once; a game that showed Clippy already made it.
        ClippyPortrait.Dispose();
        try { ClippyPortrait.Draw(new Rect(0, 0, 128, 128)); } finally { Console.SetOut(console); }
        var portrait = (Texture2D)typeof(ClippyPortrait).GetField("portrait", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.True(portrait, log.ToString());
        Assert.Equal((256, 256), (portrait.width, portrait.height));
        // The logged count must match the direct Render, tying the portrait to the same shipped
        // mesh.
        Assert.Contains(visible + " visible pixels", log.ToString());
    }
}
