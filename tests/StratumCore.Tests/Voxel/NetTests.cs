/*
 * Exercises the wire format end to end. Packet writes typed fields behind a length and type
 * header, Framer cuts whole frames out of arbitrary byte reads, and Reader pulls the fields back
 * in the order they were written. Compression, size limits and player-name rules are checked as
 * well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Stratum.Core.Tests;

public class NetTests
{
    [Fact]
    public void A_chunk_crosses_the_wire_in_split_reads()
    {
        var c = new Chunk(-3, 7);
        for (int i = 0; i < Chunk.Volume; i += 3) c.Blocks[i] = (byte)(i % 251);
        // A chunk message holds its x and z, then its compressed block array as a blob.
        byte[] frame = new Packet(Net.Msg.Chunk).I32(c.X).I32(c.Z).Blob(Net.Compress(c.Blocks)).Bytes();
        var framer = new Framer();
        var got = new List<byte[]>();
        // Three bytes do not yet cover the four-byte length, and 100 bytes do not cover the whole
        // frame, so nothing may come out before the last feed.
        framer.Feed(frame[..3], 3, got);
        framer.Feed(frame[3..100], 97, got);
        Assert.Empty(got);
        framer.Feed(frame[100..], frame.Length - 100, got);
        var r = new Reader(Assert.Single(got));
        Assert.Equal(Net.Msg.Chunk, r.Type);
        Assert.Equal((-3, 7), (r.I32(), r.I32()));
        var blocks = new byte[Chunk.Volume];
        Net.Decompress(r.Blob(), blocks);
        Assert.Equal(c.Blocks, blocks);
    }

    [Fact]
    public void Every_field_kind_reads_back_and_two_frames_split_from_one_read()
    {
        var slots = new[] { new Stack("coal", 3) { Wear = 2 }, Stack.None, new Stack("ghost", 1) };
        byte[] a = new Packet(Net.Msg.Box).U8(200).Bool(true).I32(-5).U16(65535).F32(1.5f).F64(-2.25)
            .F32(float.NaN).F64(double.PositiveInfinity).Str("Grüße").Str(null).Blob(new byte[] { 1, 2 })
            .Slot(new Stack("iron_pickaxe", 70000) { Wear = 9 }).Slot(new Stack("ghost", 4)).Slot(Stack.None)
            .Stacks(slots).Bytes();
        byte[] b = new Packet(Net.Msg.Ping).I32(42).Bytes();
        // The header is a four-byte little-endian length followed by the type. The length is 5
        // here: the type byte plus one I32.
        Assert.Equal(new byte[] { 5, 0, 0, 0, (byte)Net.Msg.Ping }, b[..5]);
        var got = new List<byte[]>();
        // Both frames arrive in one buffer and must come out as two separate messages.
        new Framer().Feed(a.Concat(b).ToArray(), a.Length + b.Length, got);
        Assert.Equal(2, got.Count);
        var r = new Reader(got[0]);
        Assert.Equal(Net.Msg.Box, r.Type);
        Assert.Equal(200, r.U8());
        Assert.True(r.Bool());
        Assert.Equal(-5, r.I32());
        Assert.Equal(65535, r.U16());
        Assert.Equal(1.5f, r.F32());
        Assert.Equal(-2.25, r.F64());
        // NaN and infinity read back as 0, and a null string reads back as empty.
        Assert.Equal(0f, r.F32());
        Assert.Equal(0.0, r.F64());
        Assert.Equal("Grüße", r.Str());
        Assert.Equal("", r.Str());
        Assert.Equal(new byte[] { 1, 2 }, r.Blob());
        // A count of 70000 comes back capped at 65535. The ghost slot and the empty slot both read
        // as None.
        Assert.Equal(new Stack("iron_pickaxe", 65535) { Wear = 9 }, r.Slot());
        Assert.Equal(Stack.None, r.Slot());
        Assert.Equal(Stack.None, r.Slot());
        Assert.Equal(new[] { slots[0], Stack.None, new Stack("ghost", 1) }, r.Stacks());
        Assert.Equal(42, new Reader(got[1]).I32());
    }

    [Fact]
    public void Framer_grows_for_a_large_frame()
    {
        var big = new byte[200_000];
        new Random(1).NextBytes(big);
        byte[] f = new Packet(Net.Msg.Chunk).Blob(big).Bytes();
        var got = new List<byte[]>();
        var framer = new Framer();
        // A 200,000-byte blob arrives split after its first 1000 bytes.
        framer.Feed(f[..1000], 1000, got);
        framer.Feed(f[1000..], f.Length - 1000, got);
        Assert.Equal(big, new Reader(Assert.Single(got)).Blob());
    }

    [Theory]
    [InlineData(0u)]
    [InlineData((uint)Net.MaxMessage + 1)]
    public void Framer_refuses_a_bad_length(uint len)
    {
        // A length prefix of 0, or one above MaxMessage, followed by a single byte.
        var data = BitConverter.GetBytes(len).Concat(new byte[] { 7 }).ToArray();
        Assert.Throws<InvalidDataException>(() => new Framer().Feed(data, data.Length, new List<byte[]>()));
    }

    [Fact]
    public void Bad_bodies_are_refused()
    {
        // Writing a 70,000-character string is refused at once. A blob whose stated length exceeds
        // MaxMessage is refused on read.
        Assert.Throws<ArgumentException>(() => new Packet(Net.Msg.Chat).Str(new string('x', 70_000)));
        var forged = new Reader(new byte[] { (byte)Net.Msg.Chunk }.Concat(BitConverter.GetBytes(Net.MaxMessage + 1)).ToArray());
        Assert.Throws<InvalidDataException>(() => forged.Blob());
        byte[] z = Net.Compress(Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
        // Half the compressed stream, or a target one byte larger than the data, both run out of
        // input.
        Assert.Throws<EndOfStreamException>(() => Net.Decompress(z[..(z.Length / 2)], new byte[5000]));
        Assert.Throws<EndOfStreamException>(() => Net.Decompress(z, new byte[5001]));
    }

    /// <summary>
    /// Names up to 16 characters pass. A 17th character, a leading or trailing space, punctuation,
    /// only spaces, or null all fail.
    /// </summary>
    [Theory]
    [InlineData("Ada_Lo-ve 2", true)]
    [InlineData("sixteen_chars_ok", true)]
    [InlineData("seventeen_chars_x", false)]
    [InlineData(" lead", false)]
    [InlineData("trail ", false)]
    [InlineData("bad!", false)]
    [InlineData("   ", false)]
    [InlineData(null, false)]
    public void ValidName_allows_letters_digits_dash_underscore_and_inner_spaces(string? name, bool ok)
        => Assert.Equal(ok, Net.ValidName(name));
}
