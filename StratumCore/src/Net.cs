namespace Stratum.Core;

/// <summary>
/// Wire vocabulary of Stratum LAN. Each message is a 4-byte little-endian
/// length prefix followed by one type byte, then the body documented on its
/// member.
/// </summary>
public static class Net
{
    public enum Msg : byte
    {
        // client to server
        Hello       = 1,                // i32 protocol, str name
        Move        = 2,                // f64 x, f64 y(feet), f64 z, f32 yaw, f32 pitch, u8 flags
        WantChunks  = 3,                // i32 cx, i32 cz, i32 dx, i32 dz
        SetBlock    = 4,                // i32 x, i32 y, i32 z, u8 id  (Air to remove)
        Chat        = 5,                // str text
        Keep        = 6,                // i32 cx, i32 cz  (chunks to hold loaded for me)
        Ping        = 7,                // i32 nonce
        Voice       = 8,                // u8 seq, u16 len, bytes, u8 flags (1 = cave)
        Strike      = 9,                // i32 targetId  (0 = miss), u8 item
        Shoot       = 10,               // f32 x,y,z, f32 dx,dy,dz  (releasing a bow)
        UseMob      = 11,               // i32 id  (right click: tame, feed, shear)
        OpenBox     = 12,               // i32 x, i32 y, i32 z
        BoxSlot     = 13,               // i32 x, i32 y, i32 z, u8 index, str id, u16 count
        CloseBox    = 14,               // closing the chest menu
        Sleep       = 15,               // i32 x,y,z  (right click a bed)
        Drop        = 16,               // str id, u16 count, f32 yaw, f32 pitch
        SignText    = 17,               // i32 x,y,z, 4 x str
        Fertilize   = 18,               // i32 x,y,z, i32 count  (bone meal stack spent)
        Mount       = 19,
        Park        = 20,
        Portal      = 21,

        // server to client
        Welcome     = 64,               // u8 you, f64 timeOfDay, i32 seed, i32 spawnY, player list
        Refuse      = 65,               // u8 reason, str text
        Chunk       = 66,               // i32 cx, i32 cz, blob bytes
        Block       = 67,               // i32 x, i32 y, i32 z, u8 id
        Joined      = 68,               // u8 id, str name, f64 x, f64 y(feet), f64 z, u8 meta
        Left        = 69,               // u8 id
        Moved       = 70,               // u8 id, f64 x, f64 y(feet), f64 z, f32 yaw, f32 pitch, u8 flags
        Clock       = 71,               // f64 timeOfDay
        Said        = 72,               // str text (system announcements)
        Pong        = 73,               // i32 nonce
        Heard       = 74,               // u8 from, u8 flags, u8 seq, u16 len, bytes
        Mobs        = 75,               // the tick's creatures
        Hurt        = 76,               // i32 id, i32 hp(-1 = this one died)
        Give        = 77,               // u8 to, str item, u16 count
        Box         = 78,               // i32 x,y,z + 27 slots
        BoxSet      = 79,               // i32 x,y,z, u8 index, str id, u16 count
        Sleepers    = 80,               // i32 x,y,z, u8 n, n id bytes
        MobSound    = 81,               // i32 id, u8 sound, f32 x, f32 y, f32 z
        Sign        = 82,               // i32 x,y,z, 4 x str: the text on a board
        Mounted     = 83,               // i32 mob, i32 rider(-1 gone), i32 mount(-1 alongside)
        Arrived     = 84,               // u8 id
    }

    public const int Protocol = 3;
    public const int DefaultPort = 25600;
    public const int MaxMessage = 1 << 20;
    public const int MaxNameLength = 16;
    public const float Reach = 9f;

    public static readonly string[] MobSounds = ["hurt", "die", "say", "shoot", "stick"];

    // Movement flags, packed in one byte.
    public const byte Sneaking = 1;
    public const byte Flying = 2;
    public const byte Swinging = 4;
    public const byte InWater = 8;
    public const byte Dead = 16;
    public const byte Asleep = 32;
    public const byte InBoat = 64;
    public const byte InCart = 128;

    // Names go in banners and chat: letters, digits, '_', '-' and inner spaces,
    // at most sixteen, with nothing leading or trailing.
    public static bool ValidName(string? n)
    {
        // Length counts UTF-16 chars, so the limit is sixteen chars.
        if (string.IsNullOrWhiteSpace(n) || n.Length > MaxNameLength) return false;
        foreach (var c in n)
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != ' ') return false;
        // Rejects leading or trailing spaces; inner spaces were already allowed by the loop.
        return n.Trim() == n;
    }

    // The body of a chunk on the wire: Deflate over the raw blocks, at the
    // fastest level.
    public static byte[] Compress(byte[] blocks)
    {
        using var ms = new System.IO.MemoryStream(8192);
        using (var d = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            d.Write(blocks, 0, blocks.Length);
        return ms.ToArray();
    }

    // Into the buffer it belongs to, so a caller can pool and so a short
    // stream is caught where it broke.
    public static void Decompress(byte[] data, byte[] into)
    {
        using var ms = new System.IO.MemoryStream(data);
        using var d = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress);
        int got = 0;
        while (got < into.Length)
        {
            // Deflate may return fewer bytes than asked, so reads repeat until the buffer is full.
            int n = d.Read(into, got, into.Length - got);
            // A stream that ends before filling the buffer throws instead of leaving stale bytes
            // in a pooled buffer.
            if (n <= 0) throw new System.IO.EndOfStreamException("chunk data cut short");
            got += n;
        }
    }
}

/// <summary>Writes one length-prefixed message.</summary>
public sealed class Packet
{
    // The prefix is reserved at the front and patched in Bytes, so the frame
    // comes out as one contiguous buffer.
    private readonly System.IO.BinaryWriter _w;
    private readonly System.IO.MemoryStream _ms = new(64);

    public Packet(Net.Msg type)
    {
        _w = new System.IO.BinaryWriter(_ms, System.Text.Encoding.UTF8, leaveOpen: true);
        // Placeholder for the length prefix, overwritten in Bytes once the body is complete.
        _w.Write(0u);
        _w.Write((byte)type);
    }

    public Packet U8(byte v) { _w.Write(v); return this; }
    public Packet Bool(bool v) { _w.Write(v ? (byte)1 : (byte)0); return this; }
    public Packet I32(int v) { _w.Write(v); return this; }
    public Packet U16(int v) { _w.Write((ushort)v); return this; }
    public Packet F32(float v) { _w.Write(v); return this; }
    // Doubles for positions, so they keep their precision far from the origin.
    public Packet F64(double v) { _w.Write(v); return this; }

    public Packet Str(string s)
    {
        var b = System.Text.Encoding.UTF8.GetBytes(s ?? "");
        // The length goes out as a u16, so more than 65535 encoded bytes cannot be framed.
        if (b.Length > ushort.MaxValue) throw new System.ArgumentException("string too long");
        _w.Write((ushort)b.Length);
        _w.Write(b);
        return this;
    }

    public Packet Blob(byte[] b)
    {
        _w.Write(b.Length);
        _w.Write(b);
        return this;
    }

    // An item, by name; empty stacks travel as empty names
    public Packet Slot(Stack s)
    {
        Str(s.Empty ? "" : s.Item);
        // Counts above 65535 are capped rather than wrapped; an empty stack always sends zero.
        _w.Write((ushort)(s.Empty ? 0 : System.Math.Min(s.Count, ushort.MaxValue)));
        // the wear, clamped to what a u16 holds
        _w.Write((ushort)System.Math.Clamp(s.Wear, 0, ushort.MaxValue));
        return this;
    }

    public Packet Stacks(Stack[] slots)
    {
        // The count is one byte, so more than 255 slots would wrap and the reader would lose its
        // place.
        _w.Write((byte)slots.Length);
        foreach (var s in slots) Slot(s);
        return this;
    }

    // The frame as it goes on the wire, prefix included.
    public byte[] Bytes()
    {
        _w.Flush();
        var b = _ms.ToArray();
        // The prefix counts the type byte and body but not itself: a Ping frame is 4 + 1 + 4 = 9
        // bytes with a prefix of 5.
        System.BitConverter.TryWriteBytes(new System.Span<byte>(b, 0, 4), (uint)(b.Length - 4));
        // Swapped on big-endian machines so the wire is always little-endian.
        if (!System.BitConverter.IsLittleEndian) System.Array.Reverse(b, 0, 4);
        return b;
    }
}

/// <summary>Reads one message; the type byte is taken off first.</summary>
public sealed class Reader
{
    private readonly System.IO.BinaryReader _r;
    public readonly Net.Msg Type;

    public Reader(byte[] frame)
    {
        _r = new System.IO.BinaryReader(new System.IO.MemoryStream(frame), System.Text.Encoding.UTF8);
        Type = (Net.Msg)_r.ReadByte();
    }

    public byte U8() => _r.ReadByte();
    public bool Bool() => _r.ReadByte() != 0;
    public int I32() => _r.ReadInt32();
    public int U16() => _r.ReadUInt16();
    public float F32()
    {
        // A NaN or an infinity off a socket reads as zero, so it cannot slip
        // through the comparisons that follow.
        float v = _r.ReadSingle();
        return float.IsFinite(v) ? v : 0f;
    }
    public double F64()
    {
        double v = _r.ReadDouble();
        return double.IsFinite(v) ? v : 0;
    }
    public string Str()
    {
        int n = _r.ReadUInt16();
        return System.Text.Encoding.UTF8.GetString(_r.ReadBytes(n));
    }
    public byte[] Blob()
    {
        // adversarial
        int n = _r.ReadInt32();
        // Caps the length before allocating, so a forged prefix cannot request a huge array.
        if (n < 0 || n > Net.MaxMessage) throw new System.IO.InvalidDataException("blob too big");
        return _r.ReadBytes(n);
    }

    // An unknown item name reads as an empty slot.
    public Stack Slot()
    {
        string id = Str();
        int n = _r.ReadUInt16(), wear = _r.ReadUInt16();
        // Unlike Stacks, this checks the item name exists; a bad name or zero count gives
        // Stack.None.
        if (!string.IsNullOrEmpty(id) && n > 0 && Items.Get(id) != null)
            return new Stack(id, n) { Wear = wear };
        return Stack.None;
    }

    public Stack[] Stacks()
    {
        int n = _r.ReadByte();
        var slots = new Stack[n];
        for (int i = 0; i < n; i++)
        {
            string id = Str();
            int count = _r.ReadUInt16(), w = _r.ReadUInt16();
            // Item names here are not checked against Items, only for being empty.
            slots[i] = string.IsNullOrEmpty(id) || count == 0 ? Stack.None : new Stack(id, count) { Wear = w };
        }
        return slots;
    }
}

/// <summary>
/// Splits a TCP byte stream back into messages. Each connection holds one of
/// these and calls Feed as bytes arrive; every whole message is added to the list.
/// </summary>
public sealed class Framer
{
    private byte[] _buf = new byte[64 * 1024];
    private int _len;

    public void Feed(byte[] data, int count, System.Collections.Generic.List<byte[]> into)
    {
        // Grows to at least double so a run of small reads does not copy the whole buffer each
        // time; a single large read gets exactly what it needs.
        if (_len + count > _buf.Length)
            System.Array.Resize(ref _buf, System.Math.Max(_buf.Length * 2, _len + count));
        System.Buffer.BlockCopy(data, 0, _buf, _len, count);
        _len += count;

        int at = 0;
        while (_len - at >= 4)
        {
            // The prefix is read byte by byte as little-endian, matching Packet.Bytes whatever the
            // machine's own byte order.
            uint len = (uint)(_buf[at] | (_buf[at + 1] << 8) | (_buf[at + 2] << 16) | (_buf[at + 3] << 24));
            // a zero or oversized length means the stream has lost its place,
            // and it cannot be talked back into it
            if (len == 0 || len > Net.MaxMessage) throw new System.IO.InvalidDataException("bad frame length " + len);
            // A partial message stays buffered; the next Feed call completes it.
            if (_len - at - 4 < len) break;
            var frame = new byte[len];
            System.Buffer.BlockCopy(_buf, at + 4, frame, 0, (int)len);
            into.Add(frame);
            at += 4 + (int)len;
        }
        if (at > 0)
        {
            // Unconsumed bytes slide to the front, so the next length prefix always starts at
            // index 0.
            System.Buffer.BlockCopy(_buf, at, _buf, 0, _len - at);
            _len -= at;
        }
    }
}
