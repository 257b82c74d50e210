using System.Text;
using TradingOverlay.Market;

namespace TradingOverlay.Tests;

/// <summary>Writes Yahoo pricing frames by hand: the protobuf fields the stream sends.</summary>
internal static class Frames
{
    public static string Pricing(string symbol, float? price, DateTimeOffset time, int quoteType = 8,
        int marketHours = 1, float? change = null, float? changePercent = null)
    {
        var bytes = new List<byte>();
        void Tag(int field, int wire) => Varint(bytes, (ulong)(field << 3 | wire));
        void Float(int field, float value)
        {
            Tag(field, 5);
            bytes.AddRange(BitConverter.GetBytes(value));
        }

        var name = Encoding.UTF8.GetBytes(symbol);
        Tag(1, 2);
        Varint(bytes, (ulong)name.Length);
        bytes.AddRange(name);
        if (price is { } p) Float(2, p);
        long ms = time.ToUnixTimeMilliseconds();
        Tag(3, 0);
        Varint(bytes, (ulong)(ms << 1 ^ ms >> 63));
        Tag(6, 0);
        Varint(bytes, (ulong)quoteType);
        Tag(7, 0);
        Varint(bytes, (ulong)marketHours);
        if (changePercent is { } pct) Float(8, pct);
        if (change is { } c) Float(12, c);
        return "{\"type\":\"pricing\",\"message\":\"" + Convert.ToBase64String(bytes.ToArray()) + "\"}";
    }

    public static YahooPricing Decode(string frame)
    {
        Assert.True(YahooPricingDecoder.TryDecodeMessage(frame, out var pricing));
        return pricing!;
    }

    private static void Varint(List<byte> bytes, ulong value)
    {
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
    }
}
