/*
 * Converts colours between Unity RGB and hue/saturation/value. GetHueFromColor derives a hue in
 * degrees from a Color32, and hsv2rgb turns an HSV instance with 0..1 saturation and value into a
 * Color. Both use the same six 60-degree sectors, and a hue of −1 stands for a grey.
 */
using UnityEngine;
public class HSV
{
    /// <summary>
    /// Degrees; hsv2rgb reads 360 or more as 0. s and v act as 0..1 factors.
    /// </summary>
    public float h;
    public float s;
    public float v;

    public HSV(float pH, float pS, float pV)
    {
        h = pH;
        s = pS;
        v = pV;
    }

    /// <summary>
    /// Returns the hue in degrees, or -1 for greys where max equals min. A red-dominant colour
    /// is wrapped into the 0..360 range.
    /// </summary>
    public static float GetHueFromColor(Color32 color)
    {
        // The bytes are promoted to floats. Only the ratio to delta is used, so the 0..255 scale
        // cancels out.
        float max = Mathf.Max(color.r, color.g, color.b);
        float min = Mathf.Min(color.r, color.g, color.b);
        float delta = max - min;

        if (delta == 0)
        {
            return -1.0f;
        }
        else if (max == color.r)
        {
            // Adding 6 before the modulo keeps the sector positive. For pure magenta (255, 0,
            // 255), blue wins the tie check later, but for (255, 0, 128) the ratio is −0.502,
            // giving 5.498 × 60 ≈ 330°.
            return ((((color.g - color.b) / delta) + 6) % 6)*60.0f;
        }
        else if (max == color.g)
        {
            return (((color.b - color.r) / delta) + 2)*60.0f;
        }
        else if (max == color.b)
        {
            return (((color.r - color.g) / delta) + 4)*60.0f;
        }

        return -1;
    }

    public static Color hsv2rgb(HSV input)
    {
        Color output = new Color(0, 0, 0);

        // A hue of -1 with zero saturation keeps the value as a grey. Any other zero-saturation
        // input also returns a grey of the value.
        if (input.s <= 0.0f)
        {  
            if (input.h == -1.0f)
            {
                output.r = input.v;
                output.g = input.v;
                output.b = input.v;
                return output;
            }
            output.r = input.v;
            output.g = input.v;
            output.b = input.v;
            return output;
        }

        // The hue becomes a sector index i and a fraction ff within it. For example, h = 90, s =
        // 1, v = 1 gives hh = 1.5, i = 1 and ff = 0.5, so q = 0.5 and the output is (0.5, 1, 0).
        float hh = input.h;
        if ( hh >= 360.0f )
        {
            hh = 0.0f;
        }
        hh /= 60.0f;
        long i = (long)hh;

        float ff = hh - i;
        float p = input.v * (1.0f - input.s);
        float q = input.v * (1.0f - (input.s * ff));
        float t = input.v * (1.0f - (input.s * (1.0f - ff)));

        switch (i)
        {
            case 0:
                output.r = input.v;
                output.g = t;
                output.b = p;
                break;

            case 1:
                output.r = q;
                output.g = input.v;
                output.b = p;
                break;

            case 2:
                output.r = p;
                output.g = input.v;
                output.b = t;
                break;

            case 3:
                output.r = p;
                output.g = q;
                output.b = input.v;
                break;

            case 4:
                output.r = t;
                output.g = p;
                output.b = input.v;
                break;

            // Sector 5 (300..360°) lands here. So does any index above 5, which comes from a hue
            // that is still 360 or more after the wrap.
            default:
                output.r = input.v;
                output.g = p;
                output.b = q;
                break;
        }

        return output;
    }
}
