/*
 * Renders a Clippy portrait texture from a mesh embedded in the assembly. Draw creates the texture
 * on first use: it reads the resource, has ClippyRasterizer.Render produce RGBA bytes, flips the
 * rows into Unity's bottom-up order and uploads them. Render parses a binary list of colored
 * triangle groups, fits their X/Y bounds into the image and draws them with a depth buffer at
 * twice the requested size. It then averages each 2x2 block down to one pixel. A failure is logged
 * once, and drawing stops until Dispose resets the state.
 */
using System;
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;
namespace EntertainmentPack
{
    internal static class ClippyPortrait
    {
        /// <summary>
        /// Draw and Dispose share these fields, and failed keeps Create from being retried on every
        /// GUI call after an error.
        /// </summary>
        private static Texture2D portrait; private static bool failed;
        private static void Create()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EntertainmentPack.ClippyMesh") ?? throw new InvalidDataException("Clippy mesh resource is missing"))
            using (var memory = new MemoryStream()) {
                // A truncated or malformed resource surfaces as an exception from Render or the
                // reader, which Draw catches.
                stream.CopyTo(memory); int size = 256; var bytes = ClippyRasterizer.Render(memory.ToArray(), size);
                var pixels = new Color32[size*size]; int visible = 0;
                // Render's row 0 is the top, while Texture2D rows start at the bottom, so row y is
                // written to size - 1 - y. visible counts the pixels with any coverage.
                for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) { int source = (x + y * size) * 4; pixels[x + (size - 1 - y) * size] = new Color32(bytes[source], bytes[source+1], bytes[source+2], bytes[source+3]); if (bytes[source+3] > 0) visible++; }
                // Fewer than 100 covered pixels out of 65,536 counts as a failed render.
                if (visible < 100) throw new InvalidDataException("Clippy mesh produced an empty portrait");
                var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "MicroGamerClippyPortrait" };
                texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
                // Apply(false, true) uploads without mipmaps and marks the texture no longer
                // readable. HideAndDontSave keeps it from being unloaded with scenes, which is why
                // Dispose destroys it explicitly.
                texture.hideFlags = HideFlags.HideAndDontSave; texture.SetPixels32(pixels); texture.Apply(false, true);
                portrait = texture;
                Debug.Log("Micro-gamer: Clippy mesh portrait ready; " + visible.ToString() + " visible pixels.");
            }
        }
        internal static void Draw(Rect rect)
        {
            if (failed) return;
            // Unity's bool test on portrait is false both before creation and after Dispose, so in
            // either case the texture is built again.
            if (!portrait) { try { Create(); } catch (Exception error) { failed = true; Debug.LogError("Micro-gamer: Clippy portrait failed: " + error); return; } }
            GUI.DrawTexture(rect, portrait, ScaleMode.ScaleToFit, true);
        }
        /// <summary>
        /// Clearing failed lets the next Draw try to build the texture again.
        /// </summary>
        internal static void Dispose() { if (portrait) UnityEngine.Object.Destroy(portrait); portrait = null; failed = false; }
    }

    public static class ClippyRasterizer
    {
        /// <summary>
        /// Reads the characters "CLP1", an Int32 group count of 1 to 16, and then the groups. Each
        /// group holds three Single color components, an Int32 vertex count and that many vertices
        /// of six Singles (position, then normal). Every three vertices form one triangle.
        /// </summary>
        public static byte[] Render(byte[] mesh, int size = 256)
        {
            // size is limited to 32 to 512, so the doubled working buffer is at most 1024 square.
            if (size < 32 || size > 512) throw new ArgumentOutOfRangeException("size");
            using (var reader = new BinaryReader(new MemoryStream(mesh, false))) {
                if (new string(reader.ReadChars(4)) != "CLP1") throw new InvalidDataException("Invalid Clippy mesh");
                int materials = reader.ReadInt32(); if (materials < 1 || materials > 16) throw new InvalidDataException("Invalid Clippy materials");
                var groups = new Group[materials];
                float left = float.PositiveInfinity, bottom = left, right = float.NegativeInfinity, top = right;
                // The bounds come from X and Y only; Z is used later just for depth.
                for (int g = 0; g < materials; g++) { groups[g] = new Group(reader); foreach (var vertex in groups[g].Vertices) { if (float.IsNaN(vertex.X) || float.IsInfinity(vertex.X) || float.IsNaN(vertex.Y) || float.IsInfinity(vertex.Y) || float.IsNaN(vertex.Z) || float.IsInfinity(vertex.Z)) throw new InvalidDataException("Invalid Clippy vertex"); left = Math.Min(left, vertex.X); right = Math.Max(right, vertex.X); bottom = Math.Min(bottom, vertex.Y); top = Math.Max(top, vertex.Y); } }
                // A zero extent in either axis is rejected here.
                if (right <= left || top <= bottom) throw new InvalidDataException("Empty Clippy bounds");
                int high = size * 2; var color = new byte[high * high * 4]; var depth = new float[high * high]; for (int i = 0; i < depth.Length; i++) depth[i] = float.NegativeInfinity;
                // The larger extent fills 86% of the working canvas, and the center of the bounds
                // maps to its middle. With size 256 (working 512) and bounds 2 wide by 1 tall,
                // scale is 0.86 * 512 / 2 = 220.16, so the shape spans about 440 by 220 pixels.
                float scale = 0.86f * high / Math.Max(right - left, top - bottom), centerX = (left + right) * 0.5f, centerY = (bottom + top) * 0.5f;
                foreach (var group in groups) for (int i = 0; i < group.Vertices.Length; i += 3) {
                    var a0 = group.Vertices[i]; var a1 = group.Vertices[i + 1]; var a2 = group.Vertices[i + 2];
                    // Subtracting from the canvas middle flips both axes: larger Y lands on a
                    // lower row index, nearer the top, and larger X lands further left.
                    float ax = high*0.5f - (a0.X-centerX)*scale, ay = high*0.5f - (a0.Y-centerY)*scale, bx = high*0.5f - (a1.X-centerX)*scale, by = high*0.5f - (a1.Y-centerY)*scale, cx = high*0.5f - (a2.X-centerX)*scale, cy = high*0.5f - (a2.Y-centerY)*scale;
                    // The denominator is twice the signed triangle area, and near-zero triangles
                    // are skipped. Dividing the weights by it makes them non-negative inside the
                    // triangle for either winding, so neither side is culled.
                    float denominator = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy); if (Math.Abs(denominator) < 1e-5f) continue;
                    int minX = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx)))), maxX = Math.Min(high - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
                    int minY = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy)))), maxY = Math.Min(high - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
                    // Each pixel is tested at its center (x + 0.5, y + 0.5) within the triangle's
                    // bounding box, clamped to the canvas.
                    for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++) {
                        float w0 = ((by - cy) * (x + 0.5f - cx) + (cx - bx) * (y + 0.5f - cy)) / denominator;
                        float w1 = ((cy - ay) * (x + 0.5f - cx) + (ax - cx) * (y + 0.5f - cy)) / denominator;
                        float w2 = 1 - w0 - w1; if (w0 < 0 || w1 < 0 || w2 < 0) continue;
                        // The larger interpolated Z wins, and depth starts at negative infinity so
                        // the first covering triangle always writes.
                        int p = x + y * high; float z = a0.Z * w0 + a1.Z * w1 + a2.Z * w2; if (z <= depth[p]) continue; depth[p] = z;
                        float shade = a0.Shade * w0 + a1.Shade * w1 + a2.Shade * w2;
                        // Black groups get no highlight, so pure black parts stay black.
                        float specular = group.R + group.G + group.B > 0 ? (a0.Specular * w0 + a1.Specular * w1 + a2.Specular * w2) : 0;
                        int o = p * 4; color[o] = Channel(group.R * shade + specular); color[o+1] = Channel(group.G * shade + specular); color[o+2] = Channel(group.B * shade + specular); color[o+3] = 255;
                    }
                }
                var output = new byte[size*size*4];
                // Each output pixel averages only the covered samples of its 2x2 block, and its
                // alpha is the coverage. With 3 of 4 covered, alpha is 3 * 255 / 4 = 191 and the
                // color is averaged over 3, so edges fade out instead of darkening. Uncovered
                // pixels stay all zero.
                for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) { int red=0,green=0,blue=0,alpha=0; for(int sy=0;sy<2;sy++) for(int sx=0;sx<2;sx++){int p=(x*2+sx+(y*2+sy)*high)*4; if(color[p+3]!=0){red+=color[p];green+=color[p+1];blue+=color[p+2];alpha++;}} if(alpha==0)continue; int o=(x+y*size)*4; output[o]=(byte)(red/alpha); output[o+1]=(byte)(green/alpha); output[o+2]=(byte)(blue/alpha); output[o+3]=(byte)(alpha*255/4); }
                return output;
            }
        }
        /// <summary>
        /// Clamps to 0..1 and then truncates, so 1.2 gives 255 and 0.5 gives 127.
        /// </summary>
        private static byte Channel(float value) { return (byte)(Math.Max(0, Math.Min(1, value)) * 255f); }
        /// <summary>
        /// The normal is normalized unless its length is under 1e-5; otherwise it stays near zero
        /// and the vertex gets only the 0.45 ambient. Shade adds two fixed directional lights to
        /// that ambient, ranging roughly from 0.45 to 1. The highlight is normalZ to the 28th power
        /// times 0.35, so a normal facing +Z gets 0.35 and one with normalZ 0.9 gets about 0.018.
        /// </summary>
        private readonly struct Vertex { internal readonly float X, Y, Z, Shade, Specular; internal Vertex(BinaryReader reader) { X = reader.ReadSingle(); Y = reader.ReadSingle(); Z = reader.ReadSingle(); float normalX = reader.ReadSingle(), normalY = reader.ReadSingle(), normalZ = reader.ReadSingle(); float length = (float)Math.Sqrt(normalX*normalX + normalY*normalY + normalZ*normalZ); if(length>1e-5f){normalX/=length;normalY/=length;normalZ/=length;} Shade = 0.45f + 0.40f*Math.Max(0, -0.35f*normalX + 0.55f*normalY + 0.76f*normalZ) + 0.15f*Math.Max(0, 0.6f*normalX - 0.2f*normalY + 0.77f*normalZ); Specular=(float)Math.Pow(Math.Max(0,normalZ),28)*0.35f; } }
        /// <summary>
        /// The vertex count must be a positive multiple of 3 up to 100000, so every group holds
        /// only whole triangles.
        /// </summary>
        private sealed class Group { internal readonly float R,G,B; internal readonly Vertex[] Vertices; internal Group(BinaryReader reader) { R=reader.ReadSingle(); G=reader.ReadSingle(); B=reader.ReadSingle(); int count=reader.ReadInt32(); if(count<=0||count>100000||count%3!=0) throw new InvalidDataException("Invalid Clippy triangle count"); Vertices=new Vertex[count]; for(int i=0;i<count;i++) Vertices[i]=new Vertex(reader); } }
    }
}
