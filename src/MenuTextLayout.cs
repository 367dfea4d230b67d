/*
 * Breaks text into lines for the bitmap font, greedily by measured width and with no GUI
 * dependency. Hard line breaks always split the text; when wrapping, a line breaks at its last
 * space or, if it has none, mid-word.
 */
namespace EntertainmentPack;
using System;
using System.Collections.Generic;

/// <summary>GUI-free text wrapping used by the bitmap font.</summary>
public static class MenuTextLayout
{
    public static List<string> Lines(string value, float width, bool wrap, Func<char, float> advance)
    {
        var output = new List<string>();
        foreach (var original in value.Replace("\r", "").Split('\n'))
        {
            if (!wrap) { output.Add(original); continue; }
            string line = ""; float used = 0;
            foreach (char character in original)
            {
                float glyph = advance(character);
                // The first glyph of a line is always taken, even if it is wider than width. For
                // example, with width 30, each advance 10 and input "ab cd": at c the line "ab "
                // would reach 40, so "ab" is emitted and c starts the next line.
                if (line.Length > 0 && used + glyph > width)
                {
                    if (character == ' ') { output.Add(line.TrimEnd()); line = ""; used = 0; continue; }
                    int boundary = line.LastIndexOf(' ');
                    if (boundary > 0)
                    {
                        output.Add(line.Substring(0, boundary));
                        line = line.Substring(boundary + 1);
                        used = 0; foreach (char measured in line) used += advance(measured);
                    }
                    else { output.Add(line); line = ""; used = 0; }
                }
                if (line.Length == 0 && character == ' ') continue;
                line += character; used += glyph;
            }
            output.Add(line);
        }
        return output;
    }
}
