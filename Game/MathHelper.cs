/*
 * Fast approximations of sine and cosine using a single parabola per half period, plus a modulo
 * that floors. CosQuick shifts its input by π/2 and uses the same curve. For example,
 * SinQuick(π/2) ≈ 2 − 0.4053 × 2.467 ≈ 1.0.
 */
using UnityEngine;

public static class MathHelper
{

    public static float SinQuick(float x)
    {
        // Wraps only once, so inputs are expected within −3π..3π.
        if (x < -Mathf.PI)
            x += 2 * Mathf.PI;
        else if (x > Mathf.PI)
            x -= 2 * Mathf.PI;

        if (x < 0)
            return 4 * x / Mathf.PI + 0.405284735f * x * x;
        else
            return 4 * x / Mathf.PI - 0.405284735f * x * x;
    }

    public static float CosQuick(float x)
    {
        x += Mathf.PI / 2;

        if (x > Mathf.PI)
            x -= 2 * Mathf.PI;


        if (x < 0)
            return 4 * x / Mathf.PI + 0.405284735f * x * x;
        else
            return 4 * x / Mathf.PI - 0.405284735f * x * x;
    }

    /// <summary>
    /// Floored modulo whose result takes the sign of b. For example, CustomMod(−1, 3) = −1 − (−1) ×
    /// 3 = 2.
    /// </summary>
    public static float CustomMod(float a, float b)
    {
        return a - Mathf.Floor(a / b) * b;
    }
}
