/*
 * Easing curves mapping progress x in [0, 1] to a weight. Each clamps inputs below 0 to 0 and
 * above 1 to 1, except impulse, and the nested enum has one member per function name.
 */
using UnityEngine;

public static class IgSkirmishMath {
    public static float linear(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        return x;
    }
    public static float inSin(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        return -Mathf.Cos(x * MathUtils.kHalfPI) + 1f;
    }
    public static float outSin(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        return Mathf.Sin(x * MathUtils.kHalfPI);
    }
    public static float inOutSin(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        return -0.5f * (Mathf.Cos(MathUtils.kPI * x) - 1f);
    }
    /// <summary>
    /// Starts at 2^-10, about 0.001, not exactly 0; outExp likewise ends at about 0.999.
    /// </summary>
    public static float inExp(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        return Mathf.Pow(2f, 10f * (x - 1f));
    }
    public static float outExp(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        return -Mathf.Pow(2f, -10f * x) + 1f;
    }
    public static float inOutExp(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        if (x < 0.5f) return 0.5f * Mathf.Pow(2f, (10f * (2f * x - 1)));
        return 0.5f * (-Mathf.Pow(2f, 10f * (-2f * x + 1f)) + 2f);
    }
    public static float inCirc(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        return -(Mathf.Sqrt(1f - x * x) - 1f);
    }
    public static float outCirc(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        return Mathf.Sqrt(1f - (x - 1f) * (x - 1f));
    }
    public static float inOutCirc(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        if (x < 0.5f) return -0.5f * (Mathf.Sqrt(1f - 4f * x * x) - 1f);
        return 0.5f * (Mathf.Sqrt(1f - (2f * x - 2f) * (2f * x - 2f)) + 1f);
    }
    /// <summary>
    /// Four parabolic pieces split at 1, 2 and 2.5 over 2.75. The value falls from 1 at x = 0 to 0
    /// at x = 1, since 7.5625 × (0.125 / 2.75)² + 0.984375 = 1.
    /// </summary>
    public static float rebound(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        if (x < 1f / 2.75f) return 1f - 7.5625f * x * x;
        if (x < 2 / 2.75f) return 1 - (7.5625f * (x - 1.5f / 2.75f) * (x - 1.5f / 2.75f) + 0.75f);
        if (x < 2.5f / 2.75f) return 1 - (7.5625f * (x - 2.25f / 2.75f) * (x - 2.25f / 2.75f) + 0.9375f);
        return 1 - (7.5625f * (x - 2.625f / 2.75f) * (x - 2.625f / 2.75f) + 0.984375f);
    }
    /// <summary>
    /// Dips below 0 before rising: x = 0.3 gives 0.09 × (0.8105 − 1.7016) ≈ −0.080.
    /// </summary>
    public static float inBack(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        return x * x * (2.70158f * x - 1.70158f);
    }
    /// <summary>
    /// Mirror of inBack, overshooting past 1: x = 0.7 gives about 1.080.
    /// </summary>
    public static float outBack(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        return (x - 1f) * (x - 1f) * (2.70158f * (x - 1f) + 1.70158f) + 1f;
    }
    /// <summary>
    /// Joins two halves of a stronger back curve, giving 0.5 at x = 0.5.
    /// </summary>
    public static float inOutBack(float x) {
        if (x < 0f) return 0f;
        if (x > 1f) return 1f;
        if (x < 0.5f) return 0.5f * (4f * x * x * (7.1898f * x - 2.5949f));

        return 0.5f * ((2f * x - 2f) * (2f * x - 2f) * (3.5949f * (2f * x - 2f) + 2.5949f) + 2f);
    }
    /// <summary>
    /// Not clamped. It rises from 0 to a peak of 1 at x = 0.25, where h = 1, then decays to 4·e^-3
    /// ≈ 0.199 at x = 1.
    /// </summary>
    public static float impulse(float x) {
        var h = 4f * x;
        return h * Mathf.Exp(1f - h);
    }
    public enum IgSkirmishScoreFunc {
        linear,
        inSin,
        outSin,
        inOutSin,
        inExp,
        outExp,
        inOutExp,
        inCirc,
        outCirc,
        inOutCirc,
        rebound,
        inBack,
        outBack,
        inOutBack,
        impulse,
    }
}
