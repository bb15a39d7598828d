/*
 * Checks that `LeMessagePackReader` and `LeMessagePackWriter` form a MessagePack variant with
 * little-endian numbers and lengths, where standard MessagePack is big-endian. Each case reads hex
 * bytes into .NET values and serialises them back to the same bytes. `StateInputInspector` is also
 * checked: it pulls the command, sequence, regions and coordinates out of a request body.
 */
using WelteTix;

namespace MarketFinder.Tests;

public class WireFormatTests
{
    /// <summary>
    /// This turns a hex string into bytes, two digits per byte. For example, "cd3412" becomes 0xcd,
    /// 0x34, 0x12.
    /// </summary>
    private static byte[] Bytes(string hex) => Enumerable.Range(0, hex.Length / 2).Select(index => Convert.ToByte(hex.Substring(index * 2, 2), 16)).ToArray();

    [Theory]
    [InlineData("cd3412", (ushort)0x1234)]
    [InlineData("ce78563412", 0x12345678u)]
    [InlineData("d3f0debc9a785634f2", unchecked((long)0xf23456789abcdef0))]
    [InlineData("cff0debc9a78563412", 0x123456789abcdef0UL)]
    [InlineData("d1feff", (short)-2)]
    [InlineData("cb000000000000f03f", 1.0)]
    public void Numbers_are_little_endian_and_written_back_alike(string hex, object expected)
    {
        var value = new LeMessagePackReader(Bytes(hex), 0).ReadValue();

        // Each type marker maps to its own .NET type, such as `ushort` for "cd" or `double` for
        // "cb". `Equal` on objects compares the boxed types as well.
        Assert.Equal(expected, value);
        Assert.Equal(Bytes(hex), LeMessagePackWriter.Serialize(value));
    }

    [Theory]
    [InlineData(0xd9, 40, 1)]
    [InlineData(0xda, 300, 2)]
    [InlineData(0xc4, 12, 1)]
    public void Strings_and_bin_carry_little_endian_lengths(int type, int length, int lengthSize)
    {
        // The type byte is followed by the length, low byte first, and is cut to 1 + `lengthSize`
        // bytes. For 0xda with 300 this gives da 2c 01. For 0xd9 with 40 it gives d9 28.
        var header = new byte[] { (byte)type, (byte)length, (byte)(length >> 8) }.Take(1 + lengthSize);
        var packet = header.Concat(Enumerable.Repeat((byte)'a', length)).ToArray();

        var value = new LeMessagePackReader(packet, 0).ReadValue();

        Assert.Equal(length, value is string text ? text.Length : ((byte[])value!).Length);
        Assert.Equal(packet, LeMessagePackWriter.Serialize(value));
    }

    [Fact]
    public void Arrays_and_maps_read_as_lists_and_dictionaries()
    {
        // The 0xdc header carries the count 17 as 17, 0, followed by the single bytes 0 to 16. A
        // fixarray holds at most 15 items, so writing this back must use the same 16-bit header.
        var array = new byte[] { 0xdc, 17, 0 }.Concat(Enumerable.Range(0, 17).Select(index => (byte)index)).ToArray();
        var map = Bytes("82a16b0ca17893c0c3c2");

        var items = Assert.IsType<List<object?>>(new LeMessagePackReader(array, 0).ReadValue());
        var entries = Assert.IsType<Dictionary<object, object?>>(new LeMessagePackReader(map, 0).ReadValue());

        // Small integers read back as `long`.
        Assert.Equal(16L, items[16]);
        Assert.Equal(12L, entries["k"]);
        // In a map, keys come back as strings and nested arrays as `List<object?>`.
        Assert.Equal(new object?[] { null, true, false }, (List<object?>)entries["x"]!);
        Assert.Equal(array, LeMessagePackWriter.Serialize(items));
        Assert.Equal(map, LeMessagePackWriter.Serialize(entries));
    }

    [Fact]
    public void A_request_names_its_command_sequence_regions_and_coordinates()
    {
        var goTo = MarketTests.Body(new List<object?> { 17L, 4L }, new List<object?> { "goto", new List<object?> { 12L, 340L, (ushort)560 } });
        // This stops after the 0xdc marker with only one of its two length bytes.
        var truncated = new byte[] { 12, 0, 0, 0, 12, 0, 0, 0, 0xdc, 5 };

        var info = StateInputInspector.Inspect(goTo);

        Assert.Equal((17, 4L), (info.Command, info.Seq));
        Assert.Empty(info.RegionIds);
        // A coordinate given as a `ushort` is read just like the `long` values beside it.
        Assert.Equal(new RequestCoord(12, 340, 560), Assert.Single(info.Coordinates));
        Assert.Throws<EndOfStreamException>(() => StateInputInspector.Inspect(truncated));
    }
}
