// Stand-in for Rewired, the game's input library, which can't be had here: a player's actions, read by
// action id. The host sets them: buttons and axes hold until set again.
using System.Collections.Generic;

namespace Rewired
{
    public partial class Player
    {
        readonly Dictionary<int, float> axes = new();
        readonly HashSet<int> held = new();
        readonly Dictionary<int, int> downFrame = new();
        /// <summary>Holds or releases a button; a press set between frames counts as down in the next frame
        /// (even if it is released again before it).</summary>
        public void SetButton(int actionId, bool pressed) { if (pressed && held.Add(actionId)) downFrame[actionId] = UnityEngine.Time.frameCount + 1; else if (!pressed) held.Remove(actionId); }
        public void SetAxis(int actionId, float value) => axes[actionId] = value;
        public bool GetButtonDown(int actionId) => downFrame.TryGetValue(actionId, out var f) && f == UnityEngine.Time.frameCount;
        public float GetAxis(int actionId) => axes.TryGetValue(actionId, out var v) ? v : 0f;
    }
}
