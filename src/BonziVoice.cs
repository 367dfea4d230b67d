/*
 * Plays shopkeeper voice audio for whichever shop actor Tick is given, and a new actor or round
 * resets the visit. A Bonzi shop then speaks one chosen line once per visit. A Corrupted shop
 * keeps three tracks cutting between short glitched fragments of random lines, and a Clippy shop
 * stays silent. Decoded clips are cached by resource name, and the first exception inside Tick
 * stops all audio and disables the component.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
namespace EntertainmentPack
{
    internal sealed class BonziVoice : MonoBehaviour
    {
        /// <summary>
        /// Both random sources mix the tick count with a fresh GUID hash, so instances created
        /// within the same tick still differ.
        /// </summary>
        private readonly DialogueDeck dialogue = new DialogueDeck(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
        private readonly Dictionary<string, WaveAudio.Pcm> clips = new Dictionary<string, WaveAudio.Pcm>();
        private int selected;
        private WaveOutput output;
        private readonly WaveOutput[] corrupt = { new WaveOutput(), new WaveOutput(), new WaveOutput() };
        private readonly float[] nextCut = new float[3];
        private readonly System.Random glitch = new System.Random(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
        private ArcadeActor visit; private uint round; private bool spoken, failed;

        /// <summary>
        /// selected changes only for Bonzi shops, so at other shops this keeps the last Bonzi
        /// choice (entry 0 at first).
        /// </summary>
        internal string Message { get { return BonziLines.At(selected).Text; } }
        internal void Tick(ArcadeActor actor, bool blocked)
        {
            if (failed) return;
            try
            {
                if (output != null) output.Poll();
                foreach (var track in corrupt) track.Poll();
                if (!actor || !actor.IsShop || !actor.Body.healthComponent.alive) { Stop(); visit = null; return; }
                if (visit != actor || round != actor.Round) {
                    Stop(); visit = actor; round = actor.Round; spoken = false;
                    if (actor.ShopKeeper == ShopRules.Bonzi) selected = dialogue.Next();
                    // Staggers the first cuts of the three corrupted tracks 0.065 s apart.
                    for (int i = 0; i < nextCut.Length; i++) nextCut[i] = Time.unscaledTime + i * 0.065f;
                }
                if (actor.ShopKeeper == ShopRules.Clippy) { Stop(); return; }
                if (actor.ShopKeeper == ShopRules.Corrupted) {
                    // Corrupted tracks are held paused while blocked or outside the Offer phase.
                    bool block = blocked || actor.Phase != ArcadePhase.Offer;
                    for (int i = 0; i < corrupt.Length; i++) {
                        corrupt[i].Pause(block);
                        if (!block && Time.unscaledTime >= nextCut[i]) {
                            // At each due cut a track goes silent with an 18% chance; otherwise it
                            // starts a fresh fragment at 35% of the Bonzi volume. The next cut
                            // lands 0.06 to 0.44 s later.
                            if (glitch.NextDouble() < 0.18) corrupt[i].Stop();
                            else corrupt[i].Play(WaveAudio.GlitchFragment(Load(glitch.Next(BonziLines.Count)), glitch), Plugin.BonziVolume * 0.35f);
                            nextCut[i] = Time.unscaledTime + 0.06f + (float)glitch.NextDouble() * 0.38f;
                        }
                    }
                    return;
                }
                // This return comes before the pause below, so once the phase leaves Offer a line
                // already started is neither paused nor stopped here.
                if (actor.Phase != ArcadePhase.Offer) return;
                if (spoken) { if (output != null) output.Pause(blocked); return; }
                if (blocked) return;
                var line = BonziLines.At(selected);
                var clip = Load(selected);
                if (output == null) output = new WaveOutput();
                output.Play(clip, Plugin.BonziVolume);
                // spoken stays true until the actor or round changes, so the line plays once per
                // visit.
                spoken = true;
                Debug.Log("Micro-gamer: playing bundled Bonzi line through local waveOut: " + line.Resource);
            }
            catch (Exception error)
            {
                // failed is never cleared, so audio stays off for the rest of this component's
                // life.
                failed = true;
                Debug.LogWarning("Micro-gamer: local Bonzi audio unavailable; shop remains usable. " + error.Message);
                try { Stop(); } catch (Exception cleanup) { Debug.LogWarning("Micro-gamer audio cleanup: " + cleanup.Message); }
            }
        }
        private WaveAudio.Pcm Load(int index)
        {
            var line = BonziLines.At(index);
            WaveAudio.Pcm pcm;
            if (clips.TryGetValue(line.Resource, out pcm)) return pcm;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EntertainmentPack.Audio." + line.Resource + ".wav") ?? throw new InvalidDataException("Bundled Bonzi line is missing: " + line.Resource))
            using (var memory = new MemoryStream()) {
                // The cache is keyed by resource name, so each clip's WAV bytes are decoded only
                // once.
                stream.CopyTo(memory); pcm = WaveAudio.Decode(memory.ToArray()); clips[line.Resource] = pcm; return pcm;
            }
        }
        /// <summary>
        /// Tries to stop every output even if one throws, then rethrows the first error so callers
        /// still see it.
        /// </summary>
        private void Stop() { Exception error = null; try { if (output != null) output.Stop(); } catch (Exception first) { error = first; } foreach (var track in corrupt) try { track.Stop(); } catch (Exception later) { if (error == null) error = later; } if (error != null) throw error; }
        private void OnDestroy() { try { Stop(); } catch (Exception error) { Debug.LogWarning("Micro-gamer audio cleanup: " + error.Message); } }
    }
}
