namespace WelteTix;

internal sealed record RequestCoord(int K, int X, int Y);

internal sealed class StateInputInfo
{
    public int? Command { get; set; }
    public long? Seq { get; set; }
    public IList<int> RegionIds { get; } = new List<int>();
    public IList<RequestCoord> Coordinates { get; } = new List<RequestCoord>();
}

/// <summary>
/// Reads what the page sends to the realm: a header packet [command, seq, ...] and a payload
/// packet. In a 312 request (map state) payload[0] lists the regions (x/20 + (y/20)*50) and
/// payload[1] their zeros; [kingdom, x, y] triples elsewhere in the payload are coordinates.
/// </summary>
internal static class StateInputInspector
{
    public const int StateCommand = 312;

    public static StateInputInfo Inspect(byte[] body)
    {
        var info = new StateInputInfo();
        var packets = LeMessagePackReader.ReadPackets(body);
        if (packets.Count > 0 && packets[0] is List<object?> header && header.Count >= 2)
        {
            info.Command = (int)Convert.ToInt64(header[0]);
            info.Seq = Convert.ToInt64(header[1]);
        }

        if (packets.Count < 2 || packets[1] is not List<object?> payload)
            return info;
        var skip = 0;
        if (info.Command == StateCommand && payload.Count > 0 && payload[0] is List<object?> regions)
        {
            foreach (var region in regions)
                info.RegionIds.Add((int)Convert.ToInt64(region));
            skip = 2;
        }
        foreach (var item in payload.Skip(skip))
            CollectCoordinates(item, info.Coordinates);
        return info;
    }

    private static void CollectCoordinates(object? value, IList<RequestCoord> coordinates)
    {
        if (value is not List<object?> items)
            return;
        if (items.Count == 3 && items.All(IsInteger))
        {
            coordinates.Add(new RequestCoord((int)Convert.ToInt64(items[0]), (int)Convert.ToInt64(items[1]), (int)Convert.ToInt64(items[2])));
            return;
        }
        foreach (var item in items)
            CollectCoordinates(item, coordinates);
    }

    private static bool IsInteger(object? value) =>
        value is byte or sbyte or short or ushort or int or uint or long or ulong;
}
