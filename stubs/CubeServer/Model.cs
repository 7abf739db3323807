// Stand-in for the game server's state: the cube (six faces of cubelet bits), its LOD maps,
// the players and their upload packets, and the assets it serves.
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace CubeServer
{
    public partial class Server
    {
        const int FaceAsset = 10, ShopAsset = 20, ShopSpecAsset = 21;

        class User
        {
            public uint Id;
            public string ClientNonce, ServerNonce, DeviceId, RegToken, FacebookId;
            public bool Guest;
            public int LastSequence, LastPurchaseInstance;
            public long BaseShards = 100, ReportedShards;

            public byte[] Key(string salt)
            {
                return Server.Key(salt + ClientNonce + ServerNonce + DeviceId);
            }
        }

        readonly Dictionary<uint, User> m_users = new Dictionary<uint, User>();
        readonly Dictionary<int, byte[]> m_assets = new Dictionary<int, byte[]>();
        bool[][] m_faces = new bool[6][];
        int m_revision = 1;

        public int Dimen { get; private set; }
        readonly List<string> m_packets = new List<string>(), m_receipts = new List<string>();
        // Cube-meta reply parameters other than the dimension (SetMeta changes them).
        readonly Dictionary<string, object> m_meta = new Dictionary<string, object>
        {
            { "last_layer", 0 }, { "last_layer_int", 90 }, { "encoded_top_colour", "#336699" }, { "encoded_bottom_colour", "#CC9933" },
            { "text", "INSIDE" }, { "wall_text", "What is inside the cube?" }, { "shop_id", ShopAsset }, { "shop_spec_asset_id", ShopSpecAsset },
            { "end_time", DateTimeOffset.UtcNow.AddDays(3).ToUnixTimeSeconds() }, { "message", "Welcome to the cube" },
            // The chain: taps to the first level-up, most seconds between taps, growth of the taps per level and of
            // that growth, and the clear-screen bonus per shard.
            { "initial_taps_per_chain", 5 }, { "max_tap_interval", 1 }, { "initial_tap_multiplier", 2 }, { "initial_v_multiplier", 1 }, { "clear_screen_bonus", 2 },
        };

        public Server(int dimen = 96)
        {
            Dimen = dimen;
            // Every face starts with its first 16x16 block cleared and a diagonal gap beside it.
            for (int f = 0; f < 6; f++)
            {
                m_faces[f] = Enumerable.Repeat(true, dimen * dimen).ToArray();
                for (int i = 0; i < 16 * 16; i++)
                    m_faces[f][(i / 16) * dimen + i % 16] = false;
                for (int i = 16; i < 32; i++)
                    m_faces[f][i * dimen + i] = false;
                m_meta["top_texture_" + f] = FaceAsset;
            }
            m_assets[FaceAsset] = BlankPvr(32, 32);
            m_assets[ShopAsset] = ShopTarball();
            m_assets[ShopSpecAsset] = Encoding.UTF8.GetBytes(ShopSpec());
        }

        public bool Cubelet(int face, int x, int y)
        {
            lock (m_lock)
                return x >= 0 && y >= 0 && x < Dimen && y < Dimen && m_faces[face][y * Dimen + x];
        }

        public string[] Packets
        {
            get { lock (m_lock) return m_packets.ToArray(); }
        }

        public string[] Receipts
        {
            get { lock (m_lock) return m_receipts.ToArray(); }
        }

        public void SetMeta(string key, object value)
        {
            lock (m_lock)
                m_meta[key] = value;
        }

        // Test hook and admin line: a block of one face cleared by someone else.
        public void Clear(int face, int x0, int y0, int w, int h)
        {
            lock (m_lock)
            {
                for (int y = y0; y < y0 + h; y++)
                    for (int x = x0; x < x0 + w; x++)
                        m_faces[face][y * Dimen + x] = false;
                m_revision++;
                NextLayerIfEmpty();
            }
        }

        // An emptied layer gives way to the next (dimen - 2), unless it is the last.
        void NextLayerIfEmpty()
        {
            if (m_faces.All(f => !f.Contains(true)) && Convert.ToInt32(m_meta["last_layer"]) == 0)
            {
                Dimen -= 2;
                m_faces = m_faces.Select(f => Enumerable.Repeat(true, Dimen * Dimen).ToArray()).ToArray();
            }
        }

        // One admin line (the standalone server's standard input): clear <face> <x> <y> <w> <h> | meta <key> <value> |
        // message <user> <name> <text> (a message for the search).
        public void Admin(string line)
        {
            string[] w = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int[] n = w.Skip(1).Select(t => { int v; return int.TryParse(t, out v) ? v : -1; }).ToArray();
            lock (m_lock)
            {
                if (w.Length == 6 && w[0] == "clear" && n.All(v => v >= 0) && n[0] < 6 && n[1] + n[3] <= Dimen && n[2] + n[4] <= Dimen)
                {
                    Clear(n[0], n[1], n[2], n[3], n[4]);
                    Log.WriteLine("cleared face " + n[0] + " from " + n[1] + "," + n[2] + " " + n[3] + "x" + n[4] + "; cube at " + Dimen);
                }
                else if (w.Length >= 3 && w[0] == "meta")
                {
                    string value = line.Trim().Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries)[2];
                    SetMeta(w[1], value);
                    Log.WriteLine("meta " + w[1] + " = " + value);
                }
                else if (w.Length >= 4 && w[0] == "message")
                {
                    Post(w[1], w[2], line.Trim().Split((char[])null, 4, StringSplitOptions.RemoveEmptyEntries)[3]);
                    Log.WriteLine("message " + m_messages.Count + " from @" + w[1]);
                }
                else
                    Log.WriteLine("? " + line.Trim() + " (clear <face 0-5> <x> <y> <w> <h> | meta <key> <value> | message <user> <name> <text>)");
            }
        }

        Dictionary<string, object> CubeMeta()
        {
            Dictionary<string, object> meta = new Dictionary<string, object>(m_meta);
            meta["dimen"] = Dimen;
            return meta;
        }

        // The cells of one face at a LOD as nibbles (low nibble = even x), 0 empty ... 15 full.
        byte[] Lod4bpp(int face, int lod)
        {
            int sub = 1 << lod, n = (Dimen + sub - 1) / sub, stride = (n + 1) / 2;
            byte[] map = new byte[stride * n];
            for (int cy = 0; cy < n; cy++)
                for (int cx = 0; cx < n; cx++)
                {
                    int w = Math.Min(sub, Dimen - cx * sub), h = Math.Min(sub, Dimen - cy * sub), count = 0;
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                            if (m_faces[face][(cy * sub + y) * Dimen + cx * sub + x])
                                count++;
                    int v = count == 0 ? 0 : w * h == 1 ? 1 : (count - 1) * 14 / (w * h - 1) + 1;
                    map[cy * stride + cx / 2] |= (byte)((cx & 1) == 0 ? v : v << 4);
                }
            return map;
        }

        Dictionary<string, object> Lod(IFormCollection f, ref byte[] payload, out string note)
        {
            int lod = int.Parse(f["lod"]), rev;
            string[] args = f["args"].ToString().Split('.');
            note = "lod" + lod + " " + f["args"] + " rev " + f["rev"];
            if (int.Parse(f["dimen"]) != Dimen || Convert.ToInt32(args[0], 16) != Dimen)
                throw new ServerError(100001, "cube is at " + Dimen);
            if (lod == 0)
            {
                int face = Convert.ToInt32(args[1], 16), x0 = Convert.ToInt32(args[2], 16), y0 = Convert.ToInt32(args[3], 16);
                int w = Convert.ToInt32(args[4], 16), h = Convert.ToInt32(args[5], 16), stride = (w + 7) / 8;
                byte[] bits = new byte[stride * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        if (x0 + x < Dimen && y0 + y < Dimen && m_faces[face][(y0 + y) * Dimen + x0 + x])
                            bits[y * stride + x / 8] |= (byte)(1 << (x & 7));
                payload = Gzip(bits);
                return new Dictionary<string, object> { { "type", "FULL" }, { "revision", m_revision } };
            }
            int.TryParse(f["rev"], out rev);
            if (rev == m_revision)
            {
                note += " NULL";
                return new Dictionary<string, object> { { "type", "NULL" }, { "revision", m_revision } };
            }
            byte[] map = lod == 2 ? Lod4bpp(Convert.ToInt32(args[1], 16), 2) : Enumerable.Range(0, 6).SelectMany(i => Lod4bpp(i, 4)).ToArray();
            bool diff = rev > 0 && rev < m_revision;
            payload = diff ? Gzip(Gzip(map)) : Gzip(map);
            note += diff ? " DIFF" : " FULL";
            return new Dictionary<string, object> { { "type", diff ? "DIFF" : "FULL" }, { "revision", m_revision } };
        }

        // payload = uint32 ID | int32 seq | packet | first 12 bytes of the HMAC over what precedes it.
        string Upload(User u, byte[] payload)
        {
            if (payload == null || payload.Length < 8 + 4 + 12 || BitConverter.ToUInt32(payload, 0) != u.Id)
                throw new ServerError(400, "bad payload");
            byte[] mac;
            using (HMACSHA256 h = new HMACSHA256(Encoding.ASCII.GetBytes(Hex(u.Key("VERIFICATION_SALT_PLACEHOLDER")))))
                mac = h.ComputeHash(payload, 0, payload.Length - 12);
            if (!mac.Take(12).SequenceEqual(payload.Skip(payload.Length - 12)))
                throw new ServerError(403, "bad signature");
            int seq = BitConverter.ToInt32(payload, 4);
            if (seq <= u.LastSequence)
                throw new ServerError(402, "replay of " + seq);
            byte[] packet = payload.Skip(8).Take(payload.Length - 20).ToArray();
            string tag = Encoding.ASCII.GetString(packet, 0, 4), text = Encoding.ASCII.GetString(packet, 4, packet.Length - 4), line;
            Func<int, int, long> hex = (at, len) => Convert.ToInt64(text.Substring(at, len), 16);
            switch (tag)
            {
                case "REV8":
                    line = Taps(u, Gunzip(packet.Skip(4).ToArray()));
                    break;
                case "CSB1":
                    u.ReportedShards = hex(24, 16);
                    line = "CSB1 area " + hex(0, 8) + " cleared " + hex(8, 8) + " bonus " + hex(16, 8) + " shards " + u.ReportedShards;
                    break;
                case "WLB1":
                    u.ReportedShards = hex(16, 16);
                    line = "WLB1 layer " + hex(0, 8) + " bonus " + hex(8, 8) + " shards " + u.ReportedShards;
                    break;
                case "BPO1":
                    u.LastPurchaseInstance = (int)hex(8, 8);
                    u.ReportedShards = hex(16, 16);
                    line = "BPO1 option " + hex(0, 8) + " instance " + u.LastPurchaseInstance + " shards " + u.ReportedShards;
                    break;
                case "AC02":
                    line = "AC02 amount " + hex(0, 16) + " unpaid: " + text.Substring(24, (int)hex(16, 8));
                    break;
                default:
                    throw new ServerError(400, "unknown packet " + tag);
            }
            u.LastSequence = seq;
            m_packets.Add(line);
            return "user " + u.Id + " seq " + seq + " " + line;
        }

        // Records: int16 type, int16 length (with the header), value; state starts at 0, 0, 1, 0.
        string Taps(User u, byte[] data)
        {
            int dimen = 0, face = 0, taps = 0, at = 0;
            while (at + 4 <= data.Length)
            {
                int type = BitConverter.ToInt16(data, at), len = BitConverter.ToInt16(data, at + 2), v = at + 4;
                if (type == 1)
                    dimen = BitConverter.ToInt16(data, v);
                else if (type == 2)
                    face = data[v];
                else if (type == 5)
                    u.ReportedShards = BitConverter.ToInt64(data, v);
                else if (type == 4)
                    for (int i = 0; i < data[v]; i++, taps++)
                    {
                        int x = BitConverter.ToInt16(data, v + 1 + 4 * i), y = BitConverter.ToInt16(data, v + 3 + 4 * i);
                        if (dimen == Dimen && x >= 0 && y >= 0 && x < Dimen && y < Dimen && m_faces[face][y * Dimen + x])
                        {
                            m_faces[face][y * Dimen + x] = false;
                            m_revision++;
                        }
                    }
                at += len;
            }
            NextLayerIfEmpty();
            return "REV8 taps " + taps + " face " + face + " shards " + u.ReportedShards;
        }

        static byte[] Gzip(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                gz.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        static byte[] Gunzip(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            using (GZipStream gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                gz.CopyTo(ms);
            return ms.ToArray();
        }

        // PVR v3: 52-byte header (version, flags, u64 pixel format 6 = ETC1, colour space, channel
        // type, height, width, depth, surfaces, faces, mip maps, metadata size), then 4bpp data.
        static byte[] BlankPvr(int width, int height)
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(0x03525650u);
                w.Write(0u);
                w.Write(6ul);
                foreach (uint v in new uint[] { 0, 0, (uint)height, (uint)width, 1, 1, 1, 1, 0 })
                    w.Write(v);
                w.Write(new byte[width * height / 2]);
            }
            return ms.ToArray();
        }

        // Tools: te = rows, cols, then each cell's delay in frames (hex); du = seconds per unit; pl = placed on the
        // cube; ch = chisel. 1 a 5x5 chisel, 2 a timed 5x5 tool, 3 a placed 3x3 blast, 6 paint, 7 the badger.
        // Purchase option n buys item n (options 8 and 9 are the client's tutorial log).
        static string ShopSpec()
        {
            const string icon = "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAIAAAAlC+aJAAAAS0lEQVR42u3PMQ0AAAwDoPo33UrYvQQckD4XAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAYHLAMpT0sIcNbcEAAAAAElFTkSuQmCC";
            string five = "05 05" + string.Concat(Enumerable.Repeat(" 01", 25)), nine = "03 03" + string.Concat(Enumerable.Repeat(" 01", 9)), one = "01 01 01";
            var items = new[] { (1, five, 0, 0, 1, 3), (2, five, 2, 0, 0, 1), (3, nine, 0, 1, 0, 2), (6, one, 0, 1, 0, 40), (7, one, 0, 1, 0, 3) };
            return System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
            {
                { "ItemSpecs", items.Select(i => new { id = i.Item1, ic = icon, te = i.Item2, du = i.Item3, pl = i.Item4, ch = i.Item5 }) },
                { "PurchaseOptions", items.Select(i => new { id = i.Item1, item_data_id = i.Item1, price = 5, quantity = i.Item6 }) },
            }, s_json);
        }

        static byte[] ShopTarball()
        {
            MemoryStream ms = new MemoryStream();
            using (TarWriter tar = new TarWriter(ms, TarEntryFormat.Ustar, true))
            {
                tar.WriteEntry(new UstarTarEntry(TarEntryType.Directory, "local_shop_data/"));
                foreach (KeyValuePair<string, string> file in new Dictionary<string, string> { { "shop.html", "<html><body>Shop</body></html>" }, { "Text.txt", "Shop=Shop" } })
                    tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "local_shop_data/" + file.Key) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(file.Value)) });
            }
            return ms.ToArray();
        }
    }
}
