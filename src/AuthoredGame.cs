/*
 * Holds the registered authored microgames by slot and plays one round of them. AuthoredRound
 * keeps the round's state: cleared targets as a bitmask, player position, elapsed time and
 * outcome. The caller feeds it clicks through Click, and time plus movement input through Step.
 * Outcome is 0 while playing, 1 for a win and -1 for a loss, and once it is set neither method
 * changes the round. Non-player elements follow bouncing paths computed from time alone, so their
 * positions need no stored state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EntertainmentPack
{
    public static class AuthoredCatalog
    {
        private static readonly Dictionary<int, AuthorGame> games = new Dictionary<int, AuthorGame>();
        public static AuthorGame Game(int slot)
        { AuthorGame game; return games.TryGetValue(slot, out game) ? game : null; }
        /// <summary>
        /// Dictionary.Add throws on a slot that is already taken; the loader checks Game first, so
        /// a conflicting pack is rejected before it reaches this call.
        /// </summary>
        public static void Register(AuthorGame game) { games.Add(game.slot, game); }
    }

    public sealed class AuthoredRound
    {
        public readonly AuthorGame Game;
        /// <summary>
        /// Bit i marks target element i as cleared; scenes have at most 48 elements, so 64 bits are
        /// enough.
        /// </summary>
        public ulong Mask;
        public float X, Y, Elapsed;
        public int Outcome;
        /// <summary>
        /// Index of the player element, or -1 when there is none; if several exist, the constructor
        /// keeps the last.
        /// </summary>
        private int player = -1;
        public AuthoredRound(AuthorGame game)
        {
            Game = game;
            for (int index = 0; index < game.elements.Length; index++)
            {
                if (game.elements[index].kind == "player") { player = index; X = game.elements[index].x; Y = game.elements[index].y; }
            }
        }
        /// <summary>
        /// The player's position comes from the round state; other elements bounce within the
        /// 800×360 game canvas, with time scaled by speed.
        /// </summary>
        public (float x, float y) Position(int index, float time, float speed)
        {
            AuthorElement element = Game.elements[index];
            if (index == player) { return (X, Y); }
            return (AuthoredRules.Position(element.x, element.vx, time * speed, 800 - element.w),
                AuthoredRules.Position(element.y, element.vy, time * speed, 360 - element.h));
        }
        public int Click(int index)
        {
            if (Outcome != 0 || index < 0 || index >= Game.elements.Length) { return 0; }
            AuthorElement element = Game.elements[index];
            bool clickable = Game.mode == "click" || Game.mode == "sequence";
            if (!clickable) { return 0; }
            // A hazard click loses only after the 0.6 s grace period; earlier hazard clicks do
            // nothing.
            if (element.kind == "hazard" && Elapsed >= 0.6f) { return Outcome = -1; }
            if (!clickable || element.kind != "target" || (Mask & (1UL << index)) != 0) { return 0; }
            // Sequence mode requires targets in element order: clicking one while an earlier
            // target is uncleared is ignored during the grace period and loses after it.
            if (Game.mode == "sequence")
            {
                for (int earlier = 0; earlier < index; earlier++)
                {
                    if (Game.elements[earlier].kind == "target" && (Mask & (1UL << earlier)) == 0)
                    { if (Elapsed >= 0.6f) { return Outcome = -1; } return 0; }
                }
            }
            // The round is won once every target bit is set, e.g. targets at indexes 1 and 3 need
            // Mask 0b1010.
            Mask |= 1UL << index;
            for (int i = 0; i < Game.elements.Length; i++)
            {
                if (Game.elements[i].kind == "target" && (Mask & (1UL << i)) == 0) { return 0; }
            }
            return Outcome = 1;
        }
        public int Step(float dt, float speed, float duration, float inputX, float inputY)
        {
            if (Outcome != 0) { return 0; }
            // A negative dt does not reduce Elapsed.
            Elapsed += Math.Max(0, dt);
            if (player >= 0)
            {
                AuthorElement me = Game.elements[player];
                float magnitude = (float)Math.Sqrt(inputX * inputX + inputY * inputY);
                // Input longer than 1 is scaled to unit length, so diagonal movement is no faster
                // than straight movement.
                if (magnitude > 1) { inputX /= magnitude; inputY /= magnitude; }
                X = Math.Max(0, Math.Min(800 - me.w, X + inputX * Game.speed * dt));
                Y = Math.Max(0, Math.Min(360 - me.h, Y + inputY * Game.speed * dt));
                bool reachedGoal = false;
                for (int i = 0; i < Game.elements.Length; i++)
                {
                    AuthorElement other = Game.elements[i];
                    // The loop also meets the player itself, but the player is neither hazard nor
                    // goal, so that overlap has no effect.
                    var pos = Position(i, Elapsed, speed);
                    if (!AuthoredRules.Overlaps(X, Y, me.w, me.h, pos.x, pos.y, other.w, other.h)) { continue; }
                    if (other.kind == "hazard" && Elapsed >= 0.6f) { return Outcome = -1; }
                    if (other.kind == "goal") { reachedGoal = true; }
                }
                if (Game.mode == "move" && reachedGoal) { return Outcome = 1; }
            }
            // When time runs out, survive mode wins and every other mode loses.
            if (Elapsed >= duration) { return Outcome = Game.mode == "survive" ? 1 : -1; }
            return 0;
        }
    }
}
