/*
 * Per-frame input edge detection and flight-speed math for bird form, using no engine types. The
 * three input structs each remember the previous frame's button state, so they must be updated
 * exactly once per frame to turn raw presses into sprint, jump and toggle actions. The flight
 * helpers work in sequence: a pitch sets a target speed, the current speed eases toward that
 * target, and an obstacle distance then caps the speed for one step.
 */
using System;
namespace BIRDUP.Core
{
    public struct BirdSprint
    {
        /// <summary>
        /// Previous-frame press, the current sprint result, and the mode seen last frame; all start
        /// false as struct defaults.
        /// </summary>
        bool held, sprinting, toggleMode;
        public bool Update(bool pressed, bool toggle, bool canInput)
        {
            // While input is blocked the press is still recorded, so a key held through the block
            // is not read as a fresh toggle press once input returns.
            if (!canInput) { held = pressed; sprinting = false; toggleMode = toggle; return false; }
            // Drop sprint state whenever the selected sprint mode changes.
            if (toggleMode != toggle) sprinting = false;
            // In toggle mode sprint flips only on a press edge, meaning pressed is true while held
            // from last frame was false.
            if (toggle) { if (pressed && !held) sprinting = !sprinting; }
            else sprinting = pressed;
            held = pressed; toggleMode = toggle; return sprinting;
        }
    }
    public struct BirdJump
    {
        bool keyboardHeld, confirmationHeld;
        /// <summary>
        /// Records whether the gamepad confirm button is already down, so that same press is not
        /// read as a jump until the button is released.
        /// </summary>
        public void Arm(bool heldConfirmation) { keyboardHeld = false; confirmationHeld = heldConfirmation; }
        public bool Update(bool keyboard, bool gamepad, bool nativeEdge, bool canInput)
        {
            // Releasing the gamepad button clears the confirmation hold, after which a native edge
            // counts again.
            if (!gamepad) confirmationHeld = false;
            bool action = canInput && ((keyboard && !keyboardHeld) || (nativeEdge && !confirmationHeld));
            keyboardHeld = keyboard;
            return action;
        }
    }
    public static class BirdFlight
    {
        public const float NominalSpeed = 12f, TakeoffSpeed = 4f, MaximumSpeed = 22f, SprintMultiplier = 1.5f,
            PitchSpeedAdjustment = .25f, Acceleration = 10f, Deceleration = 4f, TurnDegrees = 100f, Skin = .04f;

        /// <summary>
        /// lookY is clamped to ±0.64 before asin, so the pitch stays within about ±0.694 radians.
        /// </summary>
        public static float Pitch(float lookY) => (float)Math.Asin(Math.Max(-.64f, Math.Min(.64f, lookY)));
        public static bool CanLand(float airborneFor, bool contact, float verticalHeading, bool landing) =>
            airborneFor > .45f && contact && (landing || verticalHeading < .12f);
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        static float BoundedSpeed(float speed) => Finite(speed) ? Math.Max(0f, Math.Min(MaximumSpeed, speed)) : 0f;
        public static float TargetSpeed(float verticalHeading, bool sprint)
        {
            float pitch = Finite(verticalHeading) ? Math.Max(-1f, Math.Min(1f, verticalHeading / .64f)) : 0f;
            // Example: a heading of 0.32 gives pitch 0.5, so the target is 12 × (1 − 0.125) =
            // 10.5. A heading of −0.64 with sprint gives 12 × 1.5 × 1.25 = 22.5, which is capped
            // to 22.
            return BoundedSpeed(NominalSpeed * (sprint ? SprintMultiplier : 1f) * (1f - PitchSpeedAdjustment * pitch));
        }
        public static float StepSpeed(float current, float verticalHeading, bool sprint, float dt)
        {
            current = BoundedSpeed(current);
            if (!Finite(dt) || dt <= 0f) return current;
            float target = TargetSpeed(verticalHeading, sprint);
            float rate = (target > current ? Acceleration : Deceleration) * dt;
            // Example: with dt 0.1, a speed of 10 heading for a target of 18 becomes 11. The clamp
            // to target prevents overshoot in either direction.
            return target > current ? Math.Min(target, current + rate) : Math.Max(target, current - rate);
        }
        public static float SweptSpeed(float speed, float dt, float? obstacleDistance)
        {
            speed = BoundedSpeed(speed);
            if (dt <= 0 || !Finite(dt)) return 0f;
            if (!obstacleDistance.HasValue) return speed;
            if (float.IsNaN(obstacleDistance.Value)) return 0f;
            // Example: a distance of 0.5 and dt 0.1 allow (0.5 − 0.04) / 0.1 = 4.6. A distance at
            // or below Skin yields 0.
            return Math.Max(0f, Math.Min(speed, (obstacleDistance.Value - Skin) / dt));
        }
    }
    public struct BirdToggleInput
    {
        bool held;
        public bool Update(bool pressed, bool canInput)
        {
            // The edge is computed and the press recorded even when canInput is false, so a press
            // made while blocked is consumed, not deferred.
            bool action = pressed && !held;
            held = pressed; return action && canInput;
        }
    }
}
