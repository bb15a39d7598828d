namespace WelteTix;

// Layout of a realm response, as the realm writes it and the realm server stand-in copies it:
//   [uint32 LE total length][uint32 LE end of the header packets]
//   header packet:  [command, seq, ...]
//   payload packet: [object, object, ...], each map object an array of at least 21 elements:
//     [0] object id   [1] type code (400 is a market)   [2] kingdom   [3] field 3
//     [4] x           [5] y                              [6] field 6   [7] field 7
//     [8..18] not read                                   [19] field 19 [20] field 20

/// <summary>
/// Turns a realm response into the map objects it holds.
/// </summary>
internal static class MarketStateExtractor
{
    private const int ObjectLength = 21;

    /// <summary>
    /// Every map object of the response, markets or not; an empty list for a body without
    /// packets. A body the codec cannot read throws.
    /// </summary>
    public static List<MarketPoint> Extract(byte[] response, string fileName)
    {
        var points = new List<MarketPoint>();
        if (response.Length <= 8)
            return points;
        var packets = LeMessagePackReader.ReadPackets(response);
        if (packets.Count < 2 || packets[0] is not List<object?> header || header.Count == 0 || packets[1] is not List<object?> objects)
            return points;

        var command = (int)Convert.ToInt64(header[0]);
        foreach (var item in objects)
        {
            if (item is not List<object?> fields || fields.Count < ObjectLength)
                continue;
            points.Add(new MarketPoint
            {
                ObjectId = Convert.ToInt64(fields[0]),
                TypeCode = (int)Convert.ToInt64(fields[1]),
                K = (int)Convert.ToInt64(fields[2]),
                Field3 = Convert.ToInt64(fields[3]),
                X = (int)Convert.ToInt64(fields[4]),
                Y = (int)Convert.ToInt64(fields[5]),
                Field6 = Convert.ToInt64(fields[6]),
                Field7 = Convert.ToInt64(fields[7]),
                Field19 = Convert.ToInt64(fields[19]),
                Field20 = Convert.ToInt64(fields[20]),
                SourceOperation = command,
                SourceFile = fileName,
                SeenAt = DateTime.Now
            });
        }
        return points;
    }
}
