/*
 * Draws text from a bitmap font whose glyph metrics come from an embedded binary resource and
 * whose pixels come from one texture per face size. Load reads every face once into a static list,
 * and Choose picks the face whose size is nearest the wanted pixel size. Height and Draw both lay
 * text out through MenuTextLayout, using that face's advances scaled to the requested size. Draw
 * then places each glyph quad inside a GUI group, snapped to physical pixels, and restores the GUI
 * colour afterwards.
 */
namespace EntertainmentPack;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

internal static class MenuFont
{
    private readonly struct Glyph
    {
        internal readonly Rect Source;
        internal readonly Vector2 Offset;
        internal readonly float Advance;
        internal Glyph(Rect source, Vector2 offset, float advance) { Source = source; Offset = offset; Advance = advance; }
    }

    private sealed class Face
    {
        internal readonly int Size;

        /// <summary>
        /// The texture is looked up by a name built from Size each time this is read; Draw reads it
        /// once per call.
        /// </summary>
        internal Texture2D Texture => DiskArt.Get($"ms_sans_serif_1_{Size}");

        internal readonly Dictionary<char, Glyph> Glyphs = new();

        internal Face(int size) => Size = size;
        /// <summary>
        /// Characters without a glyph fall back to the '?' glyph.
        /// </summary>
        internal Glyph Find(char code) => Glyphs.TryGetValue(code, out var glyph) ? glyph : Glyphs['?'];
    }

    private static readonly List<Face> faces = new();

    private static void Load()
    {
        // The list doubles as the loaded flag, so the resource is parsed only on the first call.
        if (faces.Count > 0) return;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EntertainmentPack.MenuFont") ?? throw new FileNotFoundException("Missing menu font metadata.");
        using var reader = new BinaryReader(stream);
        // The stream starts with a fixed marker int and a face count. Each face then has its size,
        // one skipped int and a glyph count; each glyph has an int char code, a float advance, a
        // source rect as four ints and an offset as two ints.
        if (reader.ReadInt32() != 843469645) throw new InvalidDataException("Invalid MS Sans Serif 1 glyph data.");
        var faceCount = reader.ReadInt32();
        for (int i = 0; i < faceCount; i++)
        {
            var face = new Face(reader.ReadInt32());
            // Read only to move the stream past this field.
            reader.ReadInt32();
            var count = reader.ReadInt32();
            for (int j = 0; j < count; j++)
            {
                var code = (char)reader.ReadInt32();
                var advance = reader.ReadSingle();
                var source = new Rect(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                var offset = new Vector2(reader.ReadInt32(), reader.ReadInt32());
                face.Glyphs[code] = new Glyph(source, offset, advance);
            }
            faces.Add(face);
        }
    }

    private static Face Choose(float pixels)
    {
        Load();
        var best = faces[0];
        foreach (var face in faces)
            if (Mathf.Abs(face.Size - pixels) < Mathf.Abs(best.Size - pixels)) best = face;
        return best;
    }

    internal static float Height(string value, float width, int fontSize)
    {
        var face = Choose(fontSize);
        float scale = fontSize / (float)face.Size;
        // Wrapping is always on here, and lines are 18/16 of the font size apart (18 pixels at
        // size 16), the same line height Draw uses.
        return MenuTextLayout.Lines(value, width, true, code => face.Find(code).Advance * scale).Count * fontSize * 18f / 16f;
    }

    internal static void Draw(Rect rect, string value, GUIStyle style)
    {
        if (string.IsNullOrEmpty(value) || rect.width <= 0 || rect.height <= 0) return;

        // Snap each glyph quad to physical pixels under the current GUI matrix,
        // so every text pixel is sampled once at its final coordinate.
        float physicalScale = Mathf.Max(0.01f, Mathf.Abs(GUI.matrix.m00));
        int requested = style.fontSize > 0 ? style.fontSize : 16;
        // Choosing by physical size keeps glyph bitmaps near 1:1 on screen. For example, font size
        // 16 under a GUI scale of 1.5 asks for a face near 24, and scale then maps its metrics
        // back to 16-pixel layout units.
        var face = Choose(requested * physicalScale);
        var texture = face.Texture;
        float scale = requested / (float)face.Size;
        float lineHeight = requested * 18f / 16f;
        // Maps a few typographic characters to ASCII equivalents before layout, so the measured
        // widths match the glyphs that are drawn.
        value = value.Replace("…", "...").Replace('—', '-').Replace('–', '-').Replace('→', '>').Replace('←', '<').Replace('×', 'x');
        var lines = MenuTextLayout.Lines(value, rect.width, style.wordWrap, code => face.Find(code).Advance * scale);
        var previous = GUI.color;
        // The text colour is multiplied into GUI.color, which the finally block restores even if
        // drawing throws.
        GUI.color = previous * style.normal.textColor;
        GUI.BeginGroup(rect);
        try
        {
            // Screen position of the group's top-left corner. Snapping rounds origin-relative
            // positions in physical pixels, then converts them back to GUI units.
            var origin = GUIUtility.GUIToScreenPoint(Vector2.zero);
            float SnapX(float x) => (Mathf.Round(origin.x + x * physicalScale) - origin.x) / physicalScale;
            float SnapY(float y) => (Mathf.Round(origin.y + y * physicalScale) - origin.y) / physicalScale;
            int alignment = (int)style.alignment;
            float textHeight = lines.Count * lineHeight;
            // Alignment enum values run row by row in threes: alignment / 3 gives the vertical band,
            // alignment % 3 the horizontal one. Text taller than the rect is pinned to the top.
            float y = alignment / 3 == 0 ? 0 : alignment / 3 == 1 ? Mathf.Max(0, (rect.height - textHeight) / 2) : Mathf.Max(0, rect.height - textHeight);
            foreach (var line in lines)
            {
                float width = 0;
                foreach (char character in line) width += face.Find(character).Advance * scale;
                float x = alignment % 3 == 0 ? 0 : alignment % 3 == 1 ? Mathf.Max(0, (rect.width - width) / 2) : Mathf.Max(0, rect.width - width);
                foreach (char character in line)
                {
                    var glyph = face.Find(character);
                    // Glyphs with an empty source, such as a blank, draw nothing but still advance
                    // x.
                    if (glyph.Source.width > 0 && glyph.Source.height > 0)
                    {
                        var dest = new Rect(
                            SnapX(x + glyph.Offset.x * scale), SnapY(y + glyph.Offset.y * scale),
                            Mathf.Round(glyph.Source.width * scale * physicalScale) / physicalScale,
                            Mathf.Round(glyph.Source.height * scale * physicalScale) / physicalScale);
                        // Glyph rects are measured from the texture's top, while UV v runs up from
                        // the bottom, hence 1 - yMax / height.
                        var uv = new Rect(glyph.Source.x / texture.width,
                            1 - glyph.Source.yMax / texture.height,
                            glyph.Source.width / texture.width,
                            glyph.Source.height / texture.height);
                        GUI.DrawTextureWithTexCoords(dest, texture, uv);
                        if (style.fontStyle == FontStyle.Bold || style.fontStyle == FontStyle.BoldAndItalic)
                        {
                            // Bold is faked by drawing the same quad again one physical pixel to
                            // the right.
                            dest.x += 1f / physicalScale;
                            GUI.DrawTextureWithTexCoords(dest, texture, uv);
                        }
                    }
                    x += glyph.Advance * scale;
                }
                y += lineHeight;
            }
        }
        finally
        {
            GUI.EndGroup();
            GUI.color = previous;
        }
    }
}
