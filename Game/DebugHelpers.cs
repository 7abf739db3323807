/*
 * Writes a byte array to a PNG file as a 4096 by 4096 bitmap, one pixel per bit.
 */
using UnityEngine;
using System.IO;

public static class DebugHelpers {
	public static void PrintImage(string name, byte[] image) {
		Texture2D tex = new Texture2D(4096, 4096, TextureFormat.RGB24, false);
		Color[] colors = new Color[4096*4096];
		int curPixel = 0;
		for(int k=0; k<image.Length; k++) {
			byte curByte = image[k];
			// Bits are read least significant first, so a byte of 0x01 gives one red pixel
			// followed by seven white ones.
			for(int bit=0; bit<8; bit++) {
				bool isSet = (curByte & (1 << bit)) > 0;
				colors[curPixel++] = isSet ? Color.red : Color.white;
			}
		}
		tex.SetPixels(colors);
		tex.Apply(false);
		File.WriteAllBytes(name, tex.EncodeToPNG());
		Object.DestroyImmediate(tex);
	}
}
