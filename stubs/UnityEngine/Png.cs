// Stand-in for the Unity engine (UnityEngine): the PNG codec behind Texture2D.LoadImage and EncodeToPNG (non-interlaced; gray, RGB, palette, with alpha).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
	internal static class Png
	{
		static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
		static uint[] s_Crc;

		static int BE(byte[] d, int o) { return (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3]; }

		// Returns pixels bottom row first, or null when the data is not a PNG this decoder reads.
		internal static Color32[] Decode(byte[] data, out int width, out int height)
		{
			width = height = 0;
			if (data == null || data.Length < 33) return null;
			for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return null;
			int depth = 0, type = 0;
			byte[] palette = null, trns = null;
			MemoryStream idat = new MemoryStream();
			for (int p = 8; p + 8 <= data.Length;)
			{
				int len = BE(data, p);
				string kind = Encoding.ASCII.GetString(data, p + 4, 4);
				int o = p + 8;
				if (len < 0 || o + len > data.Length) return null;
				if (kind == "IHDR")
				{
					width = BE(data, o); height = BE(data, o + 4); depth = data[o + 8]; type = data[o + 9];
					if (data[o + 12] != 0) return null;
				}
				else if (kind == "PLTE") palette = Sub(data, o, len);
				else if (kind == "tRNS") trns = Sub(data, o, len);
				else if (kind == "IDAT") idat.Write(data, o, len);
				else if (kind == "IEND") break;
				p = o + len + 4;
			}
			int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
			if (channels == 0 || width <= 0 || height <= 0 || (type == 3 && palette == null)) return null;
			int bitsPerPixel = channels * depth, bpp = Math.Max(1, bitsPerPixel / 8), stride = (width * bitsPerPixel + 7) / 8;
			byte[] raw = new byte[(stride + 1) * height];
			idat.Position = 0;
			using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
			{
				int got = 0, n;
				while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
				if (got < raw.Length) return null;
			}
			byte[] prev = new byte[stride], cur = new byte[stride];
			Color32[] pixels = new Color32[width * height];
			int max = (1 << Math.Min(depth, 8)) - 1;
			for (int y = 0; y < height; y++)
			{
				int f = raw[y * (stride + 1)];
				Buffer.BlockCopy(raw, y * (stride + 1) + 1, cur, 0, stride);
				for (int i = 0; i < stride; i++)
				{
					int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
					switch (f)
					{
						case 1: cur[i] += (byte)a; break;
						case 2: cur[i] += (byte)b; break;
						case 3: cur[i] += (byte)((a + b) >> 1); break;
						case 4:
							int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
							cur[i] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
							break;
					}
				}
				int row = (height - 1 - y) * width;
				for (int x = 0; x < width; x++)
				{
					int s0 = Sample(cur, x * channels, depth), v;
					Color32 px;
					switch (type)
					{
						case 0:
							v = s0 * 255 / max;
							px = new Color32((byte)v, (byte)v, (byte)v, (byte)(trns != null && trns.Length >= 2 && s0 == ((trns[0] << 8 | trns[1]) & max) ? 0 : 255));
							break;
						case 2:
							int g = Sample(cur, x * 3 + 1, depth), bl = Sample(cur, x * 3 + 2, depth);
							bool key = trns != null && trns.Length >= 6 && s0 == (trns[1] | trns[0] << 8) % (max + 1) && g == (trns[3] | trns[2] << 8) % (max + 1) && bl == (trns[5] | trns[4] << 8) % (max + 1);
							px = new Color32((byte)s0, (byte)g, (byte)bl, (byte)(key ? 0 : 255));
							break;
						case 3:
							int k = s0 * 3 < palette.Length - 2 ? s0 : 0;
							px = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], trns != null && s0 < trns.Length ? trns[s0] : (byte)255);
							break;
						case 4:
							px = new Color32((byte)s0, (byte)s0, (byte)s0, (byte)Sample(cur, x * 2 + 1, depth));
							break;
						default:
							px = new Color32((byte)s0, (byte)Sample(cur, x * 4 + 1, depth), (byte)Sample(cur, x * 4 + 2, depth), (byte)Sample(cur, x * 4 + 3, depth));
							break;
					}
					pixels[row + x] = px;
				}
				byte[] t = prev; prev = cur; cur = t;
			}
			return pixels;
		}

		// Sample number n of a row; 16-bit samples keep their high byte.
		static int Sample(byte[] row, int n, int depth)
		{
			if (depth == 8) return row[n];
			if (depth == 16) return row[n * 2];
			int bit = n * depth;
			return (row[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
		}

		static byte[] Sub(byte[] d, int o, int len) { byte[] r = new byte[len]; Buffer.BlockCopy(d, o, r, 0, len); return r; }

		internal static byte[] Encode(Color32[] pixels, int width, int height)
		{
			MemoryStream raw = new MemoryStream();
			using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
			{
				byte[] line = new byte[width * 4 + 1];
				for (int y = height - 1; y >= 0; y--)
				{
					for (int x = 0; x < width; x++)
					{
						Color32 c = pixels[y * width + x];
						line[1 + x * 4] = c.r; line[2 + x * 4] = c.g; line[3 + x * 4] = c.b; line[4 + x * 4] = c.a;
					}
					z.Write(line, 0, line.Length);
				}
			}
			MemoryStream png = new MemoryStream();
			png.Write(Signature, 0, 8);
			byte[] ihdr = new byte[13];
			Put(ihdr, 0, width); Put(ihdr, 4, height); ihdr[8] = 8; ihdr[9] = 6;
			Chunk(png, "IHDR", ihdr);
			Chunk(png, "IDAT", raw.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		static void Put(byte[] d, int o, int v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }

		static void Chunk(Stream s, string kind, byte[] body)
		{
			byte[] head = new byte[8];
			Put(head, 0, body.Length);
			Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
			s.Write(head, 0, 8);
			s.Write(body, 0, body.Length);
			uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), body, 0, body.Length) ^ 0xFFFFFFFFu;
			byte[] tail = new byte[4];
			Put(tail, 0, (int)crc);
			s.Write(tail, 0, 4);
		}

		static uint Crc(uint crc, byte[] d, int o, int n)
		{
			if (s_Crc == null)
			{
				uint[] t = new uint[256];
				for (uint i = 0; i < 256; i++)
				{
					uint c = i;
					for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					t[i] = c;
				}
				s_Crc = t;
			}
			for (int i = o; i < o + n; i++) crc = s_Crc[(crc ^ d[i]) & 0xFF] ^ (crc >> 8);
			return crc;
		}
	}
}
