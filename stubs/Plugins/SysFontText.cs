// Stand-in for SysFontText (text rendered to a texture by the device's system font): measures the text with a
// monospace estimate from FontSize, wrapping at MaxWidthPixels when multi-line, and gives a blank power-of-two texture.
using System;
using UnityEngine;

public class SysFontText : MonoBehaviour
{
    public enum PivotAlignment { Top, BottomLeft }

    public string Text { get; set; }
    public int FontSize { get; set; }
    public bool IsMultiLine { get; set; }
    public int MaxWidthPixels { get; set; }
    public int MaxHeightPixels { get; set; }
    public SysFont.Alignment Alignment { get; set; }
    public PivotAlignment Pivot { get; set; }
    public int TextWidthPixels { get; private set; }
    public int TextHeightPixels { get; private set; }
    public int WidthPixels { get; private set; }
    public int HeightPixels { get; private set; }
    public Texture2D Texture { get; private set; }
    bool m_bNewTexture;

    public void ForceNewTextureUpdate()
    {
        m_bNewTexture = true;
    }

    public void ForceUpdate()
    {
        // FontSize 20 gives 12-pixel characters and 25-pixel lines, so a MaxWidthPixels of 100
        // fits 8 characters per line; the real plugin measures the text as the system font draws
        // it.
        int charWidth = Math.Max(1, FontSize * 3 / 5), lineHeight = Math.Max(1, FontSize * 5 / 4);
        int maxChars = MaxWidthPixels > 0 ? Math.Max(1, MaxWidthPixels / charWidth) : int.MaxValue;
        int lines = 0, longest = 0;
        string text = Text ?? string.Empty;
        foreach (string para in IsMultiLine ? text.Split('\n') : new[] { text.Replace('\n', ' ') })
        {
            int len = -1;
            foreach (string word in para.Split(' '))
            {
                if (IsMultiLine && len >= 0 && len + 1 + word.Length > maxChars)
                {
                    longest = Math.Max(longest, len);
                    lines++;
                    len = -1;
                }
                len += 1 + word.Length;
                for (; IsMultiLine && len > maxChars; len -= maxChars, lines++)
                {
                    longest = maxChars;
                }
            }
            longest = Math.Max(longest, len);
            lines++;
        }
        TextWidthPixels = Math.Min(longest, maxChars) * charWidth;
        TextHeightPixels = lines * lineHeight;
        if (MaxHeightPixels > 0)
        {
            TextHeightPixels = Math.Min(TextHeightPixels, Math.Max(1, MaxHeightPixels / lineHeight) * lineHeight);
        }
        WidthPixels = PowerOfTwo(TextWidthPixels);
        HeightPixels = PowerOfTwo(TextHeightPixels);
        if (Texture == null || m_bNewTexture || Texture.width != WidthPixels || Texture.height != HeightPixels)
        {
            Texture = new Texture2D(WidthPixels, HeightPixels);
        }
        m_bNewTexture = false;
    }

    static int PowerOfTwo(int v)
    {
        int p = 1;
        while (p < v)
        {
            p <<= 1;
        }
        return p;
    }
}
