/*
 * Turns elapsed time into a looping wolf dance pose from two sources that run on one clock.
 * WolfEmoteDance holds 80 keys. Sample picks the pair of keys around the looped time and
 * interpolates between them. Each key's arm gestures are converted into elbow and paw direction
 * pairs when the key table is built. WolfMotionTrack reads a table of floats from an embedded
 * resource once, on first use of the class, and its Frame blends two neighbouring rows of that
 * table. Both wrap elapsed time with WolfEmoteDance.Duration and SourceFramesPerSecond, so reads
 * taken at the same elapsed value land on matching frames.
 */
namespace ValsaFen;

using System.IO;
using UnityEngine;

/// <summary>The wolf's routine, baked once from a 15.7 second authored
/// dance.</summary>
internal static class WolfEmoteDance
{
    /// <summary>
    /// Duration equals 392 frames at 25 frames per second. WolfMotionTrack.Frame reads both, so
    /// the paw track stays in step with the poses.
    /// </summary>
    internal const float Duration = 15.68f;
    internal const int SourceFramesPerSecond = 25;

    /// <summary>
    /// Keys must stay in source-frame order, five frames apart starting at frame 0, because Sample
    /// finds a key's index by dividing the position by five. Only the final key, at frame 392,
    /// breaks that spacing, and it repeats the values of the frame 0 key so the loop closes without
    /// a jump.
    /// </summary>
    private static readonly Key[] Poses =
    {
        new(0, 0f, -2.4f, .108f, .022f, .87f, -.25f, Gesture.Rest, Gesture.Sweep),
        new(5, -7f, -3.5f, .072f, -.007f, .67f, .13f, Gesture.Low, Gesture.Up),
        new(10, -9f, 5.5f, .048f, -.037f, .67f, -.12f, Gesture.Up, Gesture.Hip),
        new(15, 0f, 1.1f, .012f, -.007f, .73f, -.08f, Gesture.Low, Gesture.Sweep),
        new(20, 4f, -2.5f, 0f, -.037f, .47f, -.26f, Gesture.Low, Gesture.Up),
        new(25, -27f, 6.8f, 0f, -.022f, .67f, .4f, Gesture.Up, Gesture.Back),
        new(30, -39f, 7.4f, -.06f, -.007f, .6f, -.19f, Gesture.Up, Gesture.Hip),
        new(35, -25f, 1.1f, -.132f, .007f, .47f, .65f, Gesture.Rest, Gesture.Low),
        new(40, 52f, -7.2f, -.192f, .022f, -.33f, -.72f, Gesture.Back, Gesture.Up),
        new(45, 80f, -6.6f, -.216f, .022f, -.47f, .6f, Gesture.Rest, Gesture.Sweep),
        new(50, 92f, -5.8f, -.228f, .037f, .33f, -.47f, Gesture.Rest, Gesture.Low),
        new(55, 136f, -5.3f, -.192f, .022f, .47f, .26f, Gesture.Rest, Gesture.Back),
        new(60, 173f, -6f, -.18f, .022f, .4f, -.22f, Gesture.Low, Gesture.Low),
        new(65, 203f, -8.3f, -.168f, .022f, .47f, .26f, Gesture.Low, Gesture.Hip),
        new(70, 246f, -2.9f, -.084f, -.007f, -.47f, -.78f, Gesture.Sweep, Gesture.Low),
        new(75, 279f, 8.4f, .012f, -.007f, .13f, .52f, Gesture.Low, Gesture.Back),
        new(80, 325f, 7.7f, .024f, .037f, .6f, -.27f, Gesture.Low, Gesture.Hip),
        new(85, 351f, 1.4f, .012f, .037f, .6f, .18f, Gesture.Sweep, Gesture.Sweep),
        new(90, 362f, 1.5f, .012f, .037f, .8f, -.13f, Gesture.Up, Gesture.Up),
        new(95, 369f, 5.1f, .012f, .007f, 1.07f, .19f, Gesture.Low, Gesture.Hip),
        new(100, 338f, 8.9f, .012f, -.082f, 1f, -.18f, Gesture.Reach, Gesture.Back),
        new(105, 334f, 7.8f, .012f, -.098f, 1f, .25f, Gesture.Low, Gesture.Hip),
        new(110, 326f, 6f, .012f, -.112f, 1f, -.14f, Gesture.Hip, Gesture.Reach),
        new(115, 360f, 6.8f, .03f, -.052f, .93f, .08f, Gesture.Hip, Gesture.Hip),
        new(120, 339f, 4.5f, .024f, -.082f, 1f, -.13f, Gesture.Hip, Gesture.Hip),
        new(125, 359f, .6f, .024f, -.007f, 1f, .09f, Gesture.Hip, Gesture.Hip),
        new(130, 356f, 3.5f, .024f, .007f, .93f, -.08f, Gesture.Hip, Gesture.Up),
        new(135, 359f, 1.1f, .012f, .022f, .93f, .13f, Gesture.Low, Gesture.Rest),
        new(140, 347f, 7f, .024f, .007f, .93f, -.13f, Gesture.Hip, Gesture.Hip),
        new(145, 326f, 15.5f, .024f, -.022f, 1f, .12f, Gesture.Hip, Gesture.Reach),
        new(150, 334f, 11.2f, .024f, .007f, .93f, -.12f, Gesture.Sweep, Gesture.Hip),
        new(155, 339f, 9.4f, -.012f, .022f, .87f, .22f, Gesture.Low, Gesture.Back),
        new(160, 325f, 11.5f, -.072f, .037f, -.07f, .78f, Gesture.Sweep, Gesture.Back),
        new(165, 335f, 3.8f, -.108f, .052f, -.5f, -.84f, Gesture.Low, Gesture.Rest),
        new(170, 331f, 5.3f, -.108f, .037f, -.5f, .86f, Gesture.Back, Gesture.Low),
        new(175, 338f, 3.1f, -.084f, .037f, .27f, -.65f, Gesture.Rest, Gesture.Back),
        new(180, 328f, 8.7f, 0f, .022f, .67f, .62f, Gesture.Sweep, Gesture.Low),
        new(185, 343f, 6.1f, .036f, .037f, 0f, -.78f, Gesture.Rest, Gesture.Hip),
        new(190, 366f, 3.3f, .084f, .037f, -.13f, .85f, Gesture.Rest, Gesture.Sweep),
        new(195, 365f, 2.9f, .084f, .052f, -.07f, -.85f, Gesture.Hip, Gesture.Rest),
        new(200, 368f, 3.1f, .084f, .052f, -.07f, .84f, Gesture.Rest, Gesture.Hip),
        new(205, 365f, 2.4f, .06f, .052f, -.13f, -.81f, Gesture.Rest, Gesture.Sweep),
        new(210, 328f, 8f, .012f, .022f, .53f, .6f, Gesture.Back, Gesture.Low),
        new(215, 330f, 4.8f, -.06f, .037f, .53f, -.69f, Gesture.Low, Gesture.Back),
        new(220, 333f, 4f, -.108f, .037f, -.33f, .85f, Gesture.Low, Gesture.Rest),
        new(225, 337f, 3.3f, -.12f, .052f, -.47f, -.84f, Gesture.Sweep, Gesture.Rest),
        new(230, 329f, 7.1f, -.096f, .052f, -.33f, .86f, Gesture.Sweep, Gesture.Low),
        new(235, 326f, 10.5f, -.048f, .022f, .47f, -.62f, Gesture.Low, Gesture.Back),
        new(240, 330f, 10.4f, .024f, .007f, .93f, .27f, Gesture.Up, Gesture.Back),
        new(245, 323f, 15.1f, .024f, -.007f, 1f, -.2f, Gesture.Hip, Gesture.Reach),
        new(250, 329f, 11.4f, .024f, -.022f, 1f, .2f, Gesture.Hip, Gesture.Hip),
        new(255, 348f, 5.3f, .024f, .022f, .93f, -.16f, Gesture.Low, Gesture.Hip),
        new(260, 358f, 3.4f, .024f, .022f, .93f, .12f, Gesture.Low, Gesture.Sweep),
        new(265, 363f, .5f, .024f, .007f, .93f, -.12f, Gesture.Hip, Gesture.Hip),
        new(270, 343f, 2.5f, .018f, -.068f, 1f, .18f, Gesture.Hip, Gesture.Hip),
        new(275, 351f, 5.8f, .024f, -.052f, .93f, -.15f, Gesture.Hip, Gesture.Hip),
        new(280, 341f, 3.5f, .024f, -.082f, .93f, .1f, Gesture.Hip, Gesture.Hip),
        new(285, 327f, 8.7f, .012f, -.098f, 1f, -.18f, Gesture.Hip, Gesture.Low),
        new(290, 330f, 7.8f, .012f, -.098f, 1f, .24f, Gesture.Sweep, Gesture.Hip),
        new(295, 346f, 8.3f, .018f, -.037f, 1.07f, -.14f, Gesture.Hip, Gesture.Hip),
        new(300, 356f, 2.6f, 0f, .037f, .87f, .09f, Gesture.Up, Gesture.Up),
        new(305, 360f, -.7f, .006f, .037f, .6f, -.12f, Gesture.Up, Gesture.Up),
        new(310, 338f, 2.6f, .012f, .037f, .6f, .21f, Gesture.Sweep, Gesture.Hip),
        new(315, 279f, 13.8f, .048f, .007f, .4f, -.63f, Gesture.Rest, Gesture.Back),
        new(320, 213f, -.9f, -.06f, -.007f, 0f, .74f, Gesture.Sweep, Gesture.Low),
        new(325, 179f, -7.4f, -.132f, .022f, .27f, -.36f, Gesture.Back, Gesture.Reach),
        new(330, 162f, -5.9f, -.18f, .022f, .4f, .28f, Gesture.Low, Gesture.Low),
        new(335, 124f, -3.2f, -.168f, .022f, .47f, -.27f, Gesture.Rest, Gesture.Low),
        new(340, 94f, -6.7f, -.228f, .022f, .4f, .27f, Gesture.Low, Gesture.Rest),
        new(345, 83f, -7.7f, -.228f, .022f, -.33f, -.72f, Gesture.Rest, Gesture.Back),
        new(350, 62f, -6.2f, -.204f, .037f, -.33f, .8f, Gesture.Back, Gesture.Up),
        new(355, 29f, -2.5f, -.156f, .007f, -.13f, -.65f, Gesture.Back, Gesture.Sweep),
        new(360, -18f, 7.8f, -.072f, -.007f, .6f, .29f, Gesture.Up, Gesture.Hip),
        new(365, -27f, 7.6f, -.024f, -.007f, .73f, -.23f, Gesture.Up, Gesture.Back),
        new(370, -3f, -1.8f, -.012f, -.037f, .47f, .31f, Gesture.Hip, Gesture.Up),
        new(375, 1f, -.7f, 0f, -.022f, .6f, -.24f, Gesture.Low, Gesture.Sweep),
        new(380, -3f, 4.3f, .036f, -.022f, .67f, .19f, Gesture.Up, Gesture.Hip),
        new(385, -14f, 2.4f, .072f, -.007f, .67f, -.16f, Gesture.Up, Gesture.Hip),
        new(390, 0f, -4.4f, .096f, .007f, .67f, -.25f, Gesture.Rest, Gesture.Sweep),
        new(392, 0f, -2.4f, .108f, .022f, .87f, -.25f, Gesture.Rest, Gesture.Sweep),
    };

    /// <summary>
    /// Lerp blends each vector component by component and does not renormalise, so a blended
    /// direction can be shorter than either of its ends.
    /// </summary>
    internal readonly struct ArmDirections
    {
        internal readonly Vector3 Elbow;
        internal readonly Vector3 Paw;
        internal ArmDirections(Vector3 elbow, Vector3 paw) { Elbow = elbow; Paw = paw; }
        internal static ArmDirections Lerp(ArmDirections a, ArmDirections b, float t)
            => new(Vector3.Lerp(a.Elbow, b.Elbow, t), Vector3.Lerp(a.Paw, b.Paw, t));
    }

    /// <summary>
    /// Poses stored in keys keep At at 0. Sample sets At to the elapsed value it was given, not the
    /// wrapped one.
    /// </summary>
    internal readonly struct Frame
    {
        internal readonly float At;
        internal readonly float Yaw, Lean, Shift, Bob, Spread, Stride;
        internal readonly ArmDirections Left, Right;

        internal Frame(float yaw, float lean, float shift, float bob, float spread, float stride,
            ArmDirections left, ArmDirections right, float at = 0f)
        {
            At = at; Yaw = yaw; Lean = lean; Shift = shift; Bob = bob;
            Spread = spread; Stride = stride;
            Left = left; Right = right;
        }
    }

    /// <summary>
    /// The constructor turns both gestures into arm directions, so Sample only blends stored
    /// vectors and never maps a gesture on each call.
    /// </summary>
    private readonly struct Key
    {
        internal readonly int SourceFrame;
        internal readonly Frame Pose;
        internal Key(int sourceFrame, float yaw, float lean, float shift, float bob,
            float spread, float stride, Gesture left, Gesture right)
        {
            SourceFrame = sourceFrame;
            // The left arm gets side -1 and the right arm side 1, so one gesture produces
            // mirror-image arms.
            Pose = new Frame(yaw, lean, shift, bob, spread, stride,
                Directions(left, -1f), Directions(right, 1f));
        }
    }

    /// <summary>
    /// Mathf.Repeat wraps negative and overlong times into the range 0 to Duration. Example:
    /// elapsed 17 wraps to 1.32, which gives position 33, leg 6 between the keys at frames 30 and
    /// 35, and raw 0.6.
    /// </summary>
    internal static Frame Sample(float elapsed)
    {
        float position = Mathf.Repeat(elapsed, Duration) * SourceFramesPerSecond;
        // Position stays below about 392, so position divided by five is at most 78, which is the
        // leg from frame 390 to 392. The Min keeps leg + 1 inside the 80-entry array even so.
        int leg = Mathf.Min((int)(position / 5f), Poses.Length - 2);
        Key a = Poses[leg], b = Poses[leg + 1];
        // Dividing by the leg's own length, five frames for most legs and two for the last, makes
        // raw run from 0 to 1 inside every leg. In the last leg, position 391 gives raw 0.5.
        float raw = (position - a.SourceFrame) / (b.SourceFrame - a.SourceFrame);
        // Spread, stride and arms ease in and out of each key, while yaw, lean, shift and bob move
        // linearly. With raw 0.2, eased is 0.2² × (3 − 0.4) = 0.104.
        float eased = Mathf.SmoothStep(0f, 1f, raw);
        return new Frame(
            Mathf.Lerp(a.Pose.Yaw, b.Pose.Yaw, raw),   Mathf.Lerp(a.Pose.Lean, b.Pose.Lean, raw),
            Mathf.Lerp(a.Pose.Shift, b.Pose.Shift, raw), Mathf.Lerp(a.Pose.Bob, b.Pose.Bob, raw),
            Mathf.Lerp(a.Pose.Spread, b.Pose.Spread, eased), Mathf.Lerp(a.Pose.Stride, b.Pose.Stride, eased),
            ArmDirections.Lerp(a.Pose.Left, b.Pose.Left, eased),
            ArmDirections.Lerp(a.Pose.Right, b.Pose.Right, eased),
            elapsed);
    }

    private enum Gesture { Rest, Up, Sweep, Hip, Reach, Low, Back }

    private static ArmDirections Directions(Gesture gesture, float side)
    {
        // Only x is multiplied by side, so the two arms mirror across x while their y and z values
        // are shared.
        Vector3 Direction(float x, float y, float z) => new(side * x, y, z);
        // Any gesture without its own case falls to the last arm, and here that is only Rest.
        return gesture switch
        {
            Gesture.Up => new ArmDirections(Direction(.79f, -.48f, .28f), Direction(.12f, .94f, .29f)),
            Gesture.Sweep => new ArmDirections(Direction(.69f, -.59f, .39f), Direction(.73f, .54f, .38f)),
            Gesture.Hip => new ArmDirections(Direction(.94f, -.18f, .25f), Direction(-.3f, -.83f, .21f)),
            Gesture.Reach => new ArmDirections(Direction(.88f, -.3f, .13f), Direction(.75f, -.56f, .29f)),
            Gesture.Low => new ArmDirections(Direction(.55f, -.82f, .16f), Direction(.32f, -.87f, .23f)),
            Gesture.Back => new ArmDirections(Direction(.64f, -.7f, -.26f), Direction(.1f, -.75f, -.62f)),
            _ => new ArmDirections(Direction(.54f, -.76f, .33f), Direction(-.52f, -.52f, .65f)),
        };
    }
}

/// <summary>A fixed-rate track of 392 frames holding the body shift and bob
/// and the paw and foot positions, read from an embedded resource and
/// linearly interpolated between frames.</summary>
internal static class WolfMotionTrack
{
    /// <summary>
    /// Must equal Duration times SourceFramesPerSecond (15.68 × 25 = 392), because Frame wraps time
    /// with those constants and turns the result directly into a row index.
    /// </summary>
    private const int FrameCount = 392;
    /// <summary>
    /// Row layout: shift, bob, then x, y and confidence for the left hand, right hand, left foot
    /// and right foot, for 2 + 4 × 3 = 14 values.
    /// </summary>
    private const int ValuesPerFrame = 14;

    /// <summary>
    /// Fills a flat row-major array. A missing resource, a wrong tag, a wrong frame count, or a
    /// stream length other than 8 header bytes plus 392 × 14 four-byte floats (21,960 bytes) raises
    /// InvalidDataException.
    /// </summary>
    private static float[] Read()
    {
        using Stream source = typeof(WolfMotionTrack).Assembly.GetManifestResourceStream("ValsaFen.wolf-motion.bin")
            ?? throw new InvalidDataException("Missing the wolf paw track.");
        using BinaryReader reader = new(source);
        // BinaryReader reads little-endian, so the tag and the count are compared as little-endian
        // 32-bit values. The || chain stops reading at the first check that fails.
        if (reader.ReadUInt32() != 0x31464C57u || reader.ReadInt32() != FrameCount
            || source.Length != 4 + 4 + FrameCount * ValuesPerFrame * 4L)
            throw new InvalidDataException("Invalid wolf paw track.");
        float[] value = new float[ValuesPerFrame * FrameCount];
        for (int i = 0; i < value.Length; i++) value[i] = reader.ReadSingle();
        return value;
    }

    /// <summary>
    /// Runs when the type is first touched. An exception from Read surfaces as
    /// TypeInitializationException, and every later use of the class fails the same way.
    /// </summary>
    private static readonly float[] Samples = Read();

    /// <summary>
    /// Confidence is interpolated linearly between rows, just like X and Y.
    /// </summary>
    internal readonly struct Point
    {
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Confidence;
        internal Point(float x, float y, float confidence) { X = x; Y = y; Confidence = confidence; }
    }

    /// <summary>
    /// A Frame stores only two row offsets and a blend weight, and every property read interpolates
    /// from Samples at the moment it is read. A default Frame reads row 0 unblended.
    /// </summary>
    internal readonly struct Frame
    {
        private readonly int current;
        private readonly int next;
        private readonly float blend;

        internal Frame(float elapsed)
        {
            float position = Mathf.Repeat(elapsed, WolfEmoteDance.Duration) * WolfEmoteDance.SourceFramesPerSecond;
            // The Min keeps index at or below 391 even if float rounding lets position reach 392.
            int index = Mathf.Min(FrameCount - 1, (int)position);
            current = index * ValuesPerFrame;
            // The last row wraps to row 0, so between frames 391 and 392 the track blends back
            // toward the first row. Example: position 391.5 gives current 5474, next 0 and blend
            // 0.5.
            next = (index + 1) % FrameCount * ValuesPerFrame;
            // Clamp01 keeps the weight inside 0 to 1 in the case where index was capped.
            blend = Mathf.Clamp01(position - index);
        }

        internal float Shift => Value(0);
        internal float Bob => Value(1);
        /// <summary>
        /// Each limb reads three consecutive values starting at its offset, in the order x, y,
        /// confidence, following the layout given for ValuesPerFrame.
        /// </summary>
        internal Point LeftHand => Limb(2);
        internal Point RightHand => Limb(5);
        internal Point LeftFoot => Limb(8);
        internal Point RightFoot => Limb(11);

        private Point Limb(int offset) => new(Value(offset), Value(offset + 1), Value(offset + 2));
        /// <summary>
        /// Both offsets point at the start of a row, so adding offset picks the same column from
        /// the current row and the next row.
        /// </summary>
        private float Value(int offset) => Mathf.Lerp(Samples[current + offset], Samples[next + offset], blend);
    }
}
