/*
 * Draws a jointed wooden figure on a black background and animates it between poses chosen by
 * string commands. ApplyBodyMove updates the stored state of each limb and of sitting, BuildPose
 * turns that state into joint angles, and a 16 ms dispatcher timer eases the drawn pose toward
 * that target. The timer exists only while the control is attached to the visual tree. Render lays
 * the figure out upward from the bottom of the bounds using the blended pose, and the arm and leg
 * helpers turn angles into elbow, wrist, knee and ankle points.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace VGamepad.Settings.Controls;

/// <summary>
/// Wooden artist mannequin in world space (bottom origin). Body moves trigger pose tweens
/// (sit, arms up/forward, legs, etc.).
/// </summary>
public sealed class MannequinControl : Control
{
    /// <summary>
    /// Created on attach and set back to null on detach, so no ticks run while the control is off
    /// screen.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// The pose Render draws; OnTick replaces it on each frame of a tween.
    /// </summary>
    private MannequinPose _current;
    private MannequinPose _target;
    /// <summary>
    /// Copy of the pose on screen when a move arrived, so a new move during a tween starts from the
    /// part-blended pose instead of jumping.
    /// </summary>
    private MannequinPose _animFrom;
    /// <summary>
    /// Tween progress from 0 to 1; starting at 1 means nothing animates until the first move.
    /// </summary>
    private float _animT = 1f;
    private const float AnimDurationSec = 0.28f;

    /// <summary>
    /// Limb states persist between moves; each command changes only the limbs it names, and
    /// BuildPose combines all of them.
    /// </summary>
    private ArmPose _leftArm = ArmPose.Down;
    private ArmPose _rightArm = ArmPose.Down;
    private LegPose _leftLeg = LegPose.Down;
    private LegPose _rightLeg = LegPose.Down;
    private bool _sitting;

    public MannequinControl()
    {
        // Built from the default Down states, so all three poses start equal.
        _current = BuildPose();
        _target = _current;
        _animFrom = _current;
        ClipToBounds = true;
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Guards against a second attach creating a second timer.
        if (_timer != null)
            return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (_timer == null)
            return;
        _timer.Tick -= OnTick;
        _timer.Stop();
        _timer = null;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (_animT >= 1f)
            return;

        // Assumes each tick is 16 ms instead of measuring time: 0.016 / 0.28 ≈ 0.057 per tick, so
        // a tween ends on the 18th tick, clamped to 1.
        _animT += 0.016f / AnimDurationSec;
        if (_animT > 1f)
            _animT = 1f;

        // Ease-out cubic: at t = 0.5 this gives 1 − 0.125 = 0.875, so most of the motion happens
        // early.
        var eased = 1f - (float)Math.Pow(1f - _animT, 3.0);
        _current = MannequinPose.Lerp(_animFrom, _target, eased);
        InvalidateVisual();
    }

    public void ApplyBodyMove(string move)
    {
        // Blank input returns before the tween is restarted.
        if (string.IsNullOrWhiteSpace(move))
            return;

        move = move.Trim();
        // Matching is exact and case-sensitive after trimming.
        switch (move)
        {
            case "left_handUpUp":
                _leftArm = ArmPose.Up;
                break;
            case "right_handUpUp":
                _rightArm = ArmPose.Up;
                break;
            case "both_handUpUp":
                _leftArm = ArmPose.Up;
                _rightArm = ArmPose.Up;
                break;
            case "left_handUp":
                _leftArm = ArmPose.Side;
                break;
            case "right_handUp":
                _rightArm = ArmPose.Side;
                break;
            case "both_handUp":
                _leftArm = ArmPose.Side;
                _rightArm = ArmPose.Side;
                break;
            case "left_handForward":
                _leftArm = ArmPose.Forward;
                break;
            case "right_handForward":
                _rightArm = ArmPose.Forward;
                break;
            case "left_handDown":
                _leftArm = ArmPose.Down;
                break;
            case "right_handDown":
                _rightArm = ArmPose.Down;
                break;
            // Every foot command clears sitting, so any leg move stands the figure up.
            case "left_footUp":
                _leftLeg = LegPose.Up;
                _sitting = false;
                break;
            case "right_footUp":
                _rightLeg = LegPose.Up;
                _sitting = false;
                break;
            case "left_footLeft":
                _leftLeg = LegPose.Out;
                _sitting = false;
                break;
            case "right_footRight":
                _rightLeg = LegPose.Out;
                _sitting = false;
                break;
            case "left_footDown":
                _leftLeg = LegPose.Down;
                _sitting = false;
                break;
            case "right_footDown":
                _rightLeg = LegPose.Down;
                _sitting = false;
                break;
            // Legs reset to Down, but BuildPose overrides their angles while sitting anyway.
            case "sit":
                _sitting = true;
                _leftLeg = LegPose.Down;
                _rightLeg = LegPose.Down;
                break;
            default:
                // Unknown moves return here, so a running tween continues untouched.
                return;
        }

        // The snapshot must be taken before the target is rebuilt; resetting progress to 0 makes
        // OnTick resume.
        _animFrom = _current;
        _target = BuildPose();
        _animT = 0f;
    }

    private MannequinPose BuildPose()
    {
        ArmAngles(_leftArm, out var lShoulder, out var lElbow, out var lScale);
        ArmAngles(_rightArm, out var rShoulder, out var rElbow, out var rScale);
        LegAngles(_leftLeg, out var lHip, out var lKnee);
        LegAngles(_rightLeg, out var rHip, out var rKnee);

        float seat = 0f;
        float lean = 0f;
        // Sitting replaces all four leg angles with 95 and sets Seat to 1 and lean to 12 degrees.
        if (_sitting)
        {
            seat = 1f;
            lean = 12f;
            const float sitLeg = 95f;
            lHip = lKnee = rHip = rKnee = sitLeg;
        }

        return new MannequinPose
        {
            LeftShoulder = lShoulder,
            RightShoulder = rShoulder,
            LeftElbow = lElbow,
            RightElbow = rElbow,
            LeftHip = lHip,
            RightHip = rHip,
            LeftKnee = lKnee,
            RightKnee = rKnee,
            TorsoLean = lean,
            LeftArmScale = lScale,
            RightArmScale = rScale,
            Seat = seat
        };
    }

    /// <summary>
    /// Shoulder is in degrees from hanging straight down: 0 points the upper arm down, 90 sideways
    /// and 168 almost straight up (see DrawArm). Forward shrinks the arm to 0.55 scale so it is
    /// drawn shorter.
    /// </summary>
    private static void ArmAngles(ArmPose pose, out float shoulder, out float elbow, out float scale)
    {
        scale = 1f;
        elbow = 12f;
        switch (pose)
        {
            case ArmPose.Side:
                shoulder = 92f;
                elbow = 8f;
                break;
            case ArmPose.Up:
                shoulder = 168f;
                elbow = 10f;
                break;
            case ArmPose.Forward:
                shoulder = 75f;
                elbow = 25f;
                scale = 0.55f;
                break;
            default:
                shoulder = 8f;
                elbow = 8f;
                break;
        }
    }

    private static void LegAngles(LegPose pose, out float hip, out float knee)
    {
        switch (pose)
        {
            case LegPose.Out:
                hip = 38f;
                knee = 10f;
                break;
            case LegPose.Up:
                hip = 70f;
                knee = 95f;
                break;
            default:
                hip = 6f;
                knee = 6f;
                break;
        }
    }

    public override void Render(DrawingContext context)
    {
        try
        {
            // Skips drawing when either side is under 8 pixels.
            if (Bounds.Width < 8 || Bounds.Height < 8)
                return;

            context.FillRectangle(Bg, new Rect(Bounds.Size));

            var w = (float)Bounds.Width;
            var h = (float)Bounds.Height;
            var cx = w * 0.5f;
            // Example with height 500: footY 464, hipY 254, shoulderY 144, headY 86; sitting drops
            // the hip 70 px to 324 and the shoulders to 218.8.
            var footY = h - 36f;
            var seatOffset = _current.Seat * 70f;
            var hipY = footY - 210f + seatOffset;
            // The lean lowers the shoulders by 0.4 px per degree, so sitting's 12 degrees lowers
            // them 4.8 px.
            var shoulderY = hipY - 110f + _current.TorsoLean * 0.4f;
            var headY = shoulderY - 58f;

            context.DrawEllipse(BaseBrush, Outline, new Rect(cx - 70, footY - 8, 140, 22));

            var pelvis = new Point(cx, hipY);
            var chest = new Point(cx, shoulderY);
            DrawLimb(context, pelvis, chest, 28f, WoodMid);
            DrawJoint(context, pelvis, 16f);
            DrawJoint(context, chest, 18f);

            var neck = new Point(cx, shoulderY - 22f);
            var headCenter = new Point(cx, headY);
            DrawLimb(context, chest, neck, 12f, WoodMid);
            context.DrawEllipse(WoodLight, Outline, new Rect(headCenter.X - 20, headCenter.Y - 26, 40, 48));

            // Arms and legs are drawn after the torso, so they paint over it.
            DrawArm(context, new Point(cx + 22f, shoulderY), false, _current.RightShoulder, _current.RightElbow, _current.RightArmScale);
            DrawArm(context, new Point(cx - 22f, shoulderY), true, _current.LeftShoulder, _current.LeftElbow, _current.LeftArmScale);

            var hipRight = new Point(cx + 14f, hipY);
            var hipLeft = new Point(cx - 14f, hipY);
            DrawLeg(context, hipRight, false, _current.RightHip, _current.RightKnee, _current.Seat);
            DrawLeg(context, hipLeft, true, _current.LeftHip, _current.LeftKnee, _current.Seat);
        }
        catch
        {
            // Never let avatar drawing blank the entire settings window.
        }
    }

    private static void DrawArm(DrawingContext g, Point shoulder, bool left, float shoulderDeg, float elbowDeg, float scale)
    {
        // Mirrors x offsets for the left side; y offsets are shared.
        var dir = left ? -1f : 1f;
        // Converts shoulder degrees to a screen angle where 90° points down, since y grows
        // downward: shoulderDeg 0 gives cos 0 and sin 1, putting the elbow straight below.
        var rad1 = (90 - shoulderDeg) * Math.PI / 180.0;
        var upperLen = 72f * scale;
        var foreLen = 68f * scale;

        var elbow = new Point(
            shoulder.X + dir * Math.Cos(rad1) * upperLen,
            shoulder.Y + Math.Sin(rad1) * upperLen);

        // Forearm angle is the shoulder angle minus 35% of the elbow bend, e.g. Up: 168 − 3.5 =
        // 164.5 degrees.
        var rad2 = (90 - (shoulderDeg - elbowDeg * 0.35f)) * Math.PI / 180.0;
        // Short arms, such as Forward at 0.55 or a blend below 0.8, instead tilt the forearm 0.35
        // rad from the upper arm.
        if (scale < 0.8f)
            rad2 = rad1 + dir * 0.35;
        var wrist = new Point(
            elbow.X + dir * Math.Cos(rad2) * foreLen,
            elbow.Y + Math.Sin(rad2) * foreLen);

        // Thickness shrinks with scale: 14 px at scale 1, about 11.8 px at 0.55.
        var thick = 14f * (0.65f + 0.35f * scale);
        DrawLimb(g, shoulder, elbow, thick, WoodMid);
        DrawJoint(g, elbow, 11f * scale + 4f);
        DrawLimb(g, elbow, wrist, thick * 0.9f, WoodLight);
        DrawJoint(g, wrist, 9f * scale + 3f);
        // Shoulder joint is drawn last so it covers the limb ends.
        DrawJoint(g, shoulder, 12f);
    }

    private static void DrawLeg(DrawingContext g, Point hip, bool left, float hipDeg, float kneeDeg, float seat)
    {
        var dir = left ? -1f : 1f;
        // Hip angle only tilts the thigh slightly; it mainly pushes the knee out and, beyond 20
        // degrees, up. Example Up (hip 70): angle 100.5°, forward 38.5, lift 45, so the knee lands
        // about 35 px out and 43.5 px below the hip.
        var rad1 = (90 + hipDeg * 0.15f) * Math.PI / 180.0;
        var forward = hipDeg * 0.55f;
        var lift = Math.Max(0f, hipDeg - 20f) * 0.9f;
        // Seated geometry takes over once the blended Seat passes 0.2 during a tween.
        if (seat > 0.2f)
        {
            // At Seat 1 the thigh angle is 60 degrees and the knee moves 28 px outward.
            rad1 = (20f + seat * 40f) * Math.PI / 180.0;
            forward = 28f * seat;
            lift = 0f;
        }

        var thigh = 90f;
        var knee = new Point(
            hip.X + dir * (Math.Cos(rad1) * 18.0 + forward),
            hip.Y + Math.Sin(rad1) * thigh - lift);

        // By default the shin hangs straight down; its x offset uses a fixed 10 px times the
        // cosine, which is about 0 at π/2.
        var rad2 = Math.PI / 2.0;
        var foreShin = 88f;
        // Only knees bent past 40 degrees (Up's 95) tilt the shin: 95 gives 137.5 degrees and a 70
        // px shin.
        if (kneeDeg > 40f)
        {
            rad2 = (90 + kneeDeg * 0.5f) * Math.PI / 180.0;
            foreShin = 70f;
        }
        // Seated shin angle overrides the knee branch above.
        if (seat > 0.2f)
        {
            rad2 = 165.6 * Math.PI / 180.0;
            foreShin = 80f;
        }

        var ankle = new Point(
            knee.X + dir * Math.Cos(rad2) * 10f,
            knee.Y + Math.Sin(rad2) * foreShin);

        DrawLimb(g, hip, knee, 18f, WoodMid);
        DrawJoint(g, knee, 13f);
        DrawLimb(g, knee, ankle, 15f, WoodLight);
        DrawJoint(g, ankle, 10f);
        g.DrawEllipse(WoodMid, null, new Rect(ankle.X - 14, ankle.Y - 4, 28, 12));
    }

    /// <summary>
    /// Draws a round-capped line of at least 2 px plus a filled disk of radius 0.45 × thickness at
    /// each end.
    /// </summary>
    private static void DrawLimb(DrawingContext g, Point a, Point b, float thickness, IBrush fill)
    {
        var pen = new Pen(fill, Math.Max(2f, thickness), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter);
        g.DrawLine(pen, a, b);
        var r = thickness * 0.45;
        g.DrawEllipse(fill, null, new Rect(a.X - r, a.Y - r, r * 2, r * 2));
        g.DrawEllipse(fill, null, new Rect(b.X - r, b.Y - r, r * 2, r * 2));
    }

    private static void DrawJoint(DrawingContext g, Point center, float radius) =>
        g.DrawEllipse(Joint, Outline, new Rect(center.X - radius, center.Y - radius, radius * 2, radius * 2));

    /// <summary>
    /// Shared static brushes, created once for all instances.
    /// </summary>
    private static readonly IBrush Bg = new SolidColorBrush(Colors.Black);
    private static readonly IBrush WoodLight = new SolidColorBrush(Color.FromRgb(214, 176, 122));
    private static readonly IBrush WoodMid = new SolidColorBrush(Color.FromRgb(176, 132, 82));
    private static readonly IBrush WoodDark = new SolidColorBrush(Color.FromRgb(120, 82, 48));
    private static readonly IBrush Joint = new SolidColorBrush(Color.FromRgb(232, 200, 150));
    private static readonly IBrush BaseBrush = new SolidColorBrush(Color.FromRgb(210, 190, 150));
    private static readonly IPen Outline = new Pen(new SolidColorBrush(Color.FromRgb(140, 110, 70)), 2);

    /// <summary>
    /// Joint angles in degrees, arm length scales and a Seat weight of 0 to 1; being a struct,
    /// assigning it to another field copies its values.
    /// </summary>
    private struct MannequinPose
    {
        public float LeftShoulder, RightShoulder, LeftElbow, RightElbow;
        public float LeftHip, RightHip, LeftKnee, RightKnee;
        public float TorsoLean;
        public float LeftArmScale, RightArmScale;
        public float Seat;

        /// <summary>
        /// Blends each field linearly after clamping t, e.g. shoulder 8 to 168 at t = 0.5 gives 88.
        /// </summary>
        public static MannequinPose Lerp(MannequinPose a, MannequinPose b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new MannequinPose
            {
                LeftShoulder = a.LeftShoulder + (b.LeftShoulder - a.LeftShoulder) * t,
                RightShoulder = a.RightShoulder + (b.RightShoulder - a.RightShoulder) * t,
                LeftElbow = a.LeftElbow + (b.LeftElbow - a.LeftElbow) * t,
                RightElbow = a.RightElbow + (b.RightElbow - a.RightElbow) * t,
                LeftHip = a.LeftHip + (b.LeftHip - a.LeftHip) * t,
                RightHip = a.RightHip + (b.RightHip - a.RightHip) * t,
                LeftKnee = a.LeftKnee + (b.LeftKnee - a.LeftKnee) * t,
                RightKnee = a.RightKnee + (b.RightKnee - a.RightKnee) * t,
                TorsoLean = a.TorsoLean + (b.TorsoLean - a.TorsoLean) * t,
                LeftArmScale = a.LeftArmScale + (b.LeftArmScale - a.LeftArmScale) * t,
                RightArmScale = a.RightArmScale + (b.RightArmScale - a.RightArmScale) * t,
                Seat = a.Seat + (b.Seat - a.Seat) * t
            };
        }
    }

    /// <summary>
    /// Arm states set by ApplyBodyMove and mapped to angles in ArmAngles.
    /// </summary>
    private enum ArmPose
    {
        Down,
        Side,
        Up,
        Forward
    }

    /// <summary>
    /// Leg states; sitting is tracked separately and overrides these angles.
    /// </summary>
    private enum LegPose
    {
        Down,
        Out,
        Up
    }
}
