using System.Buffers;
using System.IO.Compression;
using System.Collections.Concurrent;

namespace WelteTix;

internal sealed class MarketPoint
{
    public long ObjectId { get; set; }
    public int K { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public long Field3 { get; set; }
    public long Field6 { get; set; }
    public long Field7 { get; set; }
    public long Field19 { get; set; }
    public long Field20 { get; set; }
    public int TypeCode { get; set; }
    public int SourceOperation { get; set; }
    public string SourceFile { get; set; }
    public DateTime SeenAt { get; set; }
    public bool IsReference { get; set; }
    /// <summary>
    /// For K=2, X=140, Y=75 this gives "K:2 X:140 Y:75".
    /// </summary>
    public string CopyText => $"K:{K} X:{X} Y:{Y}";
}

/// <summary>
/// Headers is never created here, so it is null until someone assigns it.
/// </summary>
internal sealed class RealmStateTemplate
{
    public int Realm { get; set; }
    public byte[] Body { get; set; }
    public string Url { get; set; }
    public Dictionary<string, string> Headers { get; set; }
    public DateTime SeenAt { get; set; }
}
