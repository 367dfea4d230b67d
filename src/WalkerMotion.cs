/*
 * Small motion helpers for a walking character. WalkerJump integrates vertical velocity with a
 * limited number of jumps before landing, and WalkerPose turns movement and aim into clamped
 * animation inputs.
 */
using System;
namespace EntertainmentPack
{
    public sealed class WalkerJump
    {
        public float Velocity { get; private set; }
        public int Used { get; private set; }
        public bool Step(float seconds, bool grounded, bool pressed, int maximum, float power, float gravity)
        {
            // Landing while not rising pins velocity at -2 and restores all jumps, and a press in
            // the same step still jumps. With maximum 2 this allows a ground jump and one air
            // jump, and a third press is refused until the next landing.
            if (grounded && Velocity <= 0f) { Velocity = -2f; Used = 0; }
            bool jumped = pressed && Used < Math.Max(1, maximum);
            if (jumped) { Velocity = Math.Max(1f, power); Used++; }
            // Gravity applies even on the jump step, and velocity never drops below -60. Negative
            // seconds count as zero.
            Velocity = Math.Max(-60f, Velocity + gravity * Math.Max(0f, seconds));
            return jumped;
        }
        public void Reset() { Velocity = 0f; Used = 0; }
    }
    public static class WalkerPose
    {
        public static (float, float) Project(float x, float z, float yawDegrees, float speed)
        {
            double yaw = yawDegrees * Math.PI / 180.0;
            float denominator = Math.Max(0.001f, speed);
            // Rotates x/z into the yaw frame and scales by speed. At yaw 0, forward is z / speed
            // and strafe is x / speed; at 90 degrees, forward is x / speed and strafe is -z /
            // speed. Both are clamped to -1..1.
            float forward = (float)(x*Math.Sin(yaw) + z*Math.Cos(yaw)) / denominator;
            float strafe = (float)(x*Math.Cos(yaw) - z*Math.Sin(yaw)) / denominator;
            return (Math.Max(-1f, Math.Min(1f, forward)), Math.Max(-1f, Math.Min(1f, strafe)));
        }
        public static float AimCycle(float angle, float minimum, float maximum)
        {
            // Also catches NaN bounds; otherwise angle 0 between -45 and 45, for example, gives
            // 0.5.
            if (!(maximum > minimum)) return 0.5f;
            return Math.Max(0f, Math.Min(1f, (angle - minimum) / (maximum - minimum)));
        }
    }
}
