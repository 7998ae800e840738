/*
 * Holds the state and constants the hat display's parts share. SlimeHat is the per-slime record
 * that FollowSlime and TrySetUp fill in. Shape is what TryShape measures from a body sprite and
 * every placing step reads. BoardTweak carries the per-picture menu adjustments.
 */
using UnityEngine;

namespace BoplCosmetics
{
    internal static partial class HatDisplay
    {
        /* The hat a slime in a match wears, the body it follows and what was measured for it. */
        private sealed class SlimeHat
        {
            /// <summary>
            /// Ready means setup ran, with or without a hat. RetryAt is the unscaled time before
            /// which setup isn't tried again.
            /// </summary>
            public bool Ready;
            public float RetryAt;
            public SpriteRenderer Body;
            public SpriteRenderer Hat;
            public Cosmetics.Hat Kind;
            /// <summary>
            /// Standing body width in units. It is 0 until measured, and each frame's own width is
            /// used meanwhile.
            /// </summary>
            public float BodyWidth;
            /// <summary>
            /// Catalogue version at setup; when the current version differs, the hat is rebuilt.
            /// </summary>
            public int CatalogVersion;

            /* How far into running the slime is, eased; and how deep the hat sits in the standing
               head, which the running frames are measured against. */
            public float Run;
            public float? RestSunk;

            /* The head's average place over the run's frames, worked out once. */
            public float? RunX;

            /// <summary>
            /// An eased share, from 0 to 1, by which the hat's x moves toward RunX; it rises only
            /// while running.
            /// </summary>
            public float Steady;
        }

        /* A head's width for the span across its two eyes. */
        private const float BodyPerEyeSpan = 1.39f;

        /* A standing slime's eyes lean by this much, so a head's eye angle counts only as the
           difference from it. */
        internal const float StandingEyeTilt = 8.3f;

        private struct BoardTweak
        {
            /// <summary>
            /// ShowOnImage reads a Scale of 0 as 1. Down is a share of the hat's height and Turn is
            /// in degrees; Hide keeps the hat off the picture.
            /// </summary>
            public float Scale;
            public float Down;
            public float Turn;
            public bool Hide;
        }

        internal struct Shape
        {
            /// <summary>
            /// In sprite pixels: Left and Right bound the body's columns (from pixels, Right is one
            /// past the last), X is the head's middle and Top its top edge. EyeSpan is the width of
            /// the two eyes' box, 0 without Eyes.
            /// </summary>
            public float Left, Right, X, Top;
            public bool Eyes;
            public float EyeSpan;

            /* The body's highest pixel in each column, and where those columns start on the
               texture. */
            public int[] Tops;
            public Vector2 TopsOffset;
            /* The angle from the back eye to the front one, whether both are round, and where
               each eye's centre is. */
            public float EyeTilt;
            public bool RoundEyes;
            public Vector2 BackEye, FrontEye;
        }
    }
}
