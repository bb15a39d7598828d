/*
 * Decodes and encodes MessagePack with little-endian multi-byte fields. The reader moves one
 * cursor over a byte array. Each ReadValue consumes one complete value and recurses for arrays and
 * maps. ReadPackets starts past the 8-byte prefix and collects values until the cursor reaches the
 * end. The writer appends to a byte list and picks each format from the value's CLR type, so the
 * numeric types the reader returns select the same format bytes again.
 */
using System.Collections;
using System.Text;

namespace WelteTix;

/// <summary>
/// Reads the MessagePack values of the game's realm traffic, whose multi-byte numbers and lengths
/// are little-endian. Arrays come back as List&lt;object?&gt;, maps as Dictionary&lt;object, object?&gt;,
/// and each number as the CLR type of its format byte, so LeMessagePackWriter writes a packet back
/// byte for byte.
/// </summary>
internal sealed class LeMessagePackReader(byte[] data, int offset)
{
    /// <summary>
    /// Every read advances this cursor past what it consumed, so values can only be read in stream
    /// order.
    /// </summary>
    private int position = offset;

    public bool End => position >= data.Length;

    /// <summary>
    /// Every packet of a realm body: the values after its 8-byte length prefix.
    /// </summary>
    public static List<object?> ReadPackets(byte[] body)
    {
        var reader = new LeMessagePackReader(body, 8);
        var packets = new List<object?>();
        while (!reader.End)
            packets.Add(reader.ReadValue());
        return packets;
    }

    public object? ReadValue()
    {
        // The type byte is consumed first, so the error below reports position - 1, which is that
        // byte's offset.
        var type = data[position++];
        // Fixints are read as long: the writer gives every long its shortest form, which for
        // these values is the fixint again.
        if (type <= 0x7f) return (long)type;
        // 0xe0 to 0xff are negative fixints: the sbyte cast gives -32 to -1, so 0xff becomes -1.
        if (type >= 0xe0) return (long)(sbyte)type;
        // These range tests depend on the fixint checks above. 0x80-0x8f carries a map count in
        // its low 4 bits, 0x90-0x9f an array count, and 0xa0-0xbf a string length in its low 5
        // bits, so 0x93 is a three-element array.
        if (type <= 0x8f) return ReadMap(type & 0x0f);
        if (type <= 0x9f) return ReadArray(type & 0x0f);
        if (type <= 0xbf) return ReadString(type & 0x1f);
        // The 4-byte lengths use checked casts, so a length above int.MaxValue throws
        // OverflowException instead of becoming negative. Any byte not listed throws
        // InvalidDataException.
        return type switch
        {
            0xc0 => null,
            0xc2 => false,
            0xc3 => true,
            0xc4 => ReadBytes((int)ReadUnsigned(1)),
            0xc5 => ReadBytes((int)ReadUnsigned(2)),
            0xc6 => ReadBytes(checked((int)ReadUnsigned(4))),
            0xca => BitConverter.ToSingle(BitConverter.GetBytes((uint)ReadUnsigned(4)), 0),
            0xcb => BitConverter.Int64BitsToDouble((long)ReadUnsigned(8)),
            0xcc => (byte)ReadUnsigned(1),
            0xcd => (ushort)ReadUnsigned(2),
            0xce => (uint)ReadUnsigned(4),
            0xcf => ReadUnsigned(8),
            0xd0 => (sbyte)ReadUnsigned(1),
            0xd1 => (short)ReadUnsigned(2),
            0xd2 => (int)ReadUnsigned(4),
            0xd3 => (long)ReadUnsigned(8),
            0xd9 => ReadString((int)ReadUnsigned(1)),
            0xda => ReadString((int)ReadUnsigned(2)),
            0xdb => ReadString(checked((int)ReadUnsigned(4))),
            0xdc => ReadArray((int)ReadUnsigned(2)),
            0xdd => ReadArray(checked((int)ReadUnsigned(4))),
            0xde => ReadMap((int)ReadUnsigned(2)),
            0xdf => ReadMap(checked((int)ReadUnsigned(4))),
            _ => throw new InvalidDataException($"Unsupported MessagePack type 0x{type:x2} at {position - 1}.")
        };
    }

    /// <summary>
    /// Assembles size bytes low byte first, so 0x34 0x12 gives 0x1234. The bounds check throws
    /// EndOfStreamException before reading past the end, and the cursor stays where it was.
    /// </summary>
    private ulong ReadUnsigned(int size)
    {
        if (position + size > data.Length) throw new EndOfStreamException();
        ulong value = 0;
        for (var index = 0; index < size; index++)
            value |= (ulong)data[position + index] << (8 * index);
        position += size;
        return value;
    }

    private byte[] ReadBytes(int length)
    {
        if (position + length > data.Length) throw new EndOfStreamException();
        var value = new byte[length];
        Buffer.BlockCopy(data, position, value, 0, length);
        position += length;
        return value;
    }

    private string ReadString(int length) => Encoding.UTF8.GetString(ReadBytes(length));

    private List<object?> ReadArray(int count)
    {
        // The capacity is capped at the body's length, so a large declared count reserves no more
        // than that up front.
        var items = new List<object?>(Math.Min(count, data.Length));
        for (var index = 0; index < count; index++)
            items.Add(ReadValue());
        return items;
    }

    private Dictionary<object, object?> ReadMap(int count)
    {
        var map = new Dictionary<object, object?>();
        for (var index = 0; index < count; index++)
            map[ReadValue() ?? throw new InvalidDataException("A map key is nil.")] = ReadValue();
        return map;
    }
}

/// <summary>
/// Writes what LeMessagePackReader reads: typed numbers in their own format, and a long, a string,
/// bin, an array or a map in its shortest form, as MessagePack writers give them.
/// </summary>
internal static class LeMessagePackWriter
{
    public static byte[] Serialize(object? value)
    {
        var output = new List<byte>();
        Write(output, value);
        return output.ToArray();
    }

    private static void Write(List<byte> output, object? value)
    {
        switch (value)
        {
            case null: output.Add(0xc0); break;
            case bool flag: output.Add(flag ? (byte)0xc3 : (byte)0xc2); break;
            // Each typed integer keeps its fixed-width format even when the value is small,
            // matching the reader, so byte 5 becomes 0xcc 0x05.
            case byte number: Add(output, 0xcc, number, 1); break;
            case ushort number: Add(output, 0xcd, number, 2); break;
            case uint number: Add(output, 0xce, number, 4); break;
            case ulong number: Add(output, 0xcf, number, 8); break;
            case sbyte number: Add(output, 0xd0, unchecked((ulong)number), 1); break;
            case short number: Add(output, 0xd1, unchecked((ulong)number), 2); break;
            case int number: Add(output, 0xd2, unchecked((ulong)number), 4); break;
            case long number: WriteLong(output, number); break;
            case float number: Add(output, 0xca, BitConverter.ToUInt32(BitConverter.GetBytes(number), 0), 4); break;
            case double number: Add(output, 0xcb, unchecked((ulong)BitConverter.DoubleToInt64Bits(number)), 8); break;
            case string text:
                var bytes = Encoding.UTF8.GetBytes(text);
                WriteLength(output, bytes.Length, 0xa0, 31, 0xd9, 0xda, 0xdb);
                output.AddRange(bytes);
                break;
            // This case must stay before IList, because byte[] implements IList and would
            // otherwise be written as an array of numbers.
            case byte[] bin:
                // A fixMax of -1 disables the fix form, so bin always carries an explicit length,
                // and 3 bytes gives 0xc4 0x03.
                WriteLength(output, bin.Length, 0, -1, 0xc4, 0xc5, 0xc6);
                output.AddRange(bin);
                break;
            case IDictionary map:
                // A null code8 skips the 8-bit form, so a map with 20 entries gives 0xde 0x14
                // 0x00.
                WriteLength(output, map.Count, 0x80, 15, null, 0xde, 0xdf);
                foreach (DictionaryEntry entry in map)
                {
                    Write(output, entry.Key);
                    Write(output, entry.Value);
                }
                break;
            case IList items:
                WriteLength(output, items.Count, 0x90, 15, null, 0xdc, 0xdd);
                foreach (var item in items)
                    Write(output, item);
                break;
            default:
                throw new NotSupportedException("Cannot write " + value.GetType().Name + " as MessagePack.");
        }
    }

    /// <summary>
    /// Picks the narrowest format that holds the value: 200 gives 0xcc 0xc8, -32 gives the single
    /// byte 0xe0, and -33 gives 0xd0 0xdf.
    /// </summary>
    private static void WriteLong(List<byte> output, long value)
    {
        if (value >= 0)
        {
            if (value <= 0x7f) output.Add((byte)value);
            else if (value <= byte.MaxValue) Add(output, 0xcc, (ulong)value, 1);
            else if (value <= ushort.MaxValue) Add(output, 0xcd, (ulong)value, 2);
            else if (value <= uint.MaxValue) Add(output, 0xce, (ulong)value, 4);
            else Add(output, 0xcf, (ulong)value, 8);
        }
        else if (value >= -32) output.Add(unchecked((byte)value));
        else if (value >= sbyte.MinValue) Add(output, 0xd0, unchecked((ulong)value), 1);
        else if (value >= short.MinValue) Add(output, 0xd1, unchecked((ulong)value), 2);
        else if (value >= int.MinValue) Add(output, 0xd2, unchecked((ulong)value), 4);
        else Add(output, 0xd3, unchecked((ulong)value), 8);
    }

    private static void WriteLength(List<byte> output, int length, byte fixBase, int fixMax, byte? code8, byte code16, byte code32)
    {
        // fixBase + length lands in the fix range, so a 5-byte string gives 0xa5, while a 40-byte
        // string gives 0xd9 0x28.
        if (length <= fixMax) output.Add((byte)(fixBase + length));
        else if (code8 is { } code && length <= byte.MaxValue) Add(output, code, (ulong)length, 1);
        else if (length <= ushort.MaxValue) Add(output, code16, (ulong)length, 2);
        else Add(output, code32, (ulong)length, 4);
    }

    private static void Add(List<byte> output, byte type, ulong value, int size)
    {
        // Writes the format byte, then size bytes of value low byte first, so 0xcd with 0x1234
        // gives cd 34 12.
        output.Add(type);
        for (var index = 0; index < size; index++)
            output.Add((byte)(value >> (8 * index)));
    }
}
