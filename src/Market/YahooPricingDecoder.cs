/*
 * Turns one text frame into a YahooPricing: TryDecodeMessage takes the base64 payload from the
 * JSON envelope or the bare text, decodes it to bytes and hands them to TryDecode. TryDecode walks
 * the protobuf tag and value pairs, reading varints with TryReadVarint, and keeps only the field
 * numbers it knows. Malformed JSON, bad base64 or truncated or unsupported protobuf data give
 * false rather than an exception.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TradingOverlay.Market;

/// <summary>
/// Decodes Yahoo Finance's streaming "pricing" messages.
///
/// A frame is either {"type":"pricing","message":"&lt;base64&gt;"} or the bare base64 payload,
/// which is a protobuf message. Only wire types 0 (varint), 1 (64-bit), 2 (length-delimited)
/// and 5 (32-bit) are handled, so the decoder is a handful of lines instead of a protobuf
/// dependency. Unknown fields are skipped.
/// </summary>
public static class YahooPricingDecoder
{
    public const int QuoteTypeHeartbeat = 7;

    public static bool TryDecodeMessage(string text, out YahooPricing? pricing)
    {
        pricing = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            string payload = text;
            // A leading '{' selects the JSON envelope; any other text is treated as the base64
            // payload itself.
            if (text[0] == '{')
            {
                using JsonDocument document = JsonDocument.Parse(text);
                JsonElement root = document.RootElement;
                // An envelope with no "type", or a non-string one, is still accepted; only a
                // string other than "pricing" is rejected.
                if (root.TryGetProperty("type", out JsonElement type) && type.ValueKind == JsonValueKind.String
                    && type.GetString() != "pricing")
                {
                    return false;
                }
                if (!root.TryGetProperty("message", out JsonElement message) || message.ValueKind != JsonValueKind.String)
                {
                    return false;
                }
                payload = message.GetString()!;
            }

            if (string.IsNullOrEmpty(payload))
            {
                return false;
            }
            // Invalid base64 throws FormatException, caught below.
            return TryDecode(Convert.FromBase64String(payload), out pricing);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return false;
        }
    }

    public static bool TryDecode(ReadOnlySpan<byte> data, out YahooPricing? pricing)
    {
        pricing = null;
        string? symbol = null;
        double? price = null;
        // A frame without field 3 keeps 0, so the result's time is the Unix epoch.
        long timeMilliseconds = 0;
        int quoteType = 0;
        int marketHours = 0;
        double? changePercent = null, dayHigh = null, dayLow = null, change = null, previousClose = null;
        int? priceHint = null;

        int position = 0;
        while (position < data.Length)
        {
            if (!TryReadVarint(data, ref position, out ulong tag))
            {
                return false;
            }
            // Example: tag byte 0x0A is 10, which gives field 1 and wire type 2, the symbol
            // string.
            int fieldNumber = (int)(tag >> 3);
            int wireType = (int)(tag & 0x7);

            switch (wireType)
            {
                case 0:
                    if (!TryReadVarint(data, ref position, out ulong varint))
                    {
                        return false;
                    }
                    switch (fieldNumber)
                    {
                        // Field 3 is zigzag-encoded, so small negative values stay short.
                        case 3: timeMilliseconds = ZigZag(varint); break;
                        case 6: quoteType = (int)varint; break;
                        case 7: marketHours = (int)varint; break;
                        case 27: priceHint = (int)ZigZag(varint); break;
                    }
                    break;
                case 1: // fixed 64-bit — skipped.
                    if (data.Length - position < 8)
                    {
                        return false;
                    }
                    position += 8;
                    break;
                case 2:
                {
                    // The length is checked against the remaining bytes before slicing, so an
                    // overlong length fails instead of throwing.
                    if (!TryReadVarint(data, ref position, out ulong length) || length > (ulong)(data.Length - position))
                    {
                        return false;
                    }
                    ReadOnlySpan<byte> field = data.Slice(position, (int)length);
                    position += (int)length;
                    if (fieldNumber == 1)
                    {
                        // Field 1 is the only length-delimited field kept; others are skipped by
                        // moving position past them.
                        symbol = Encoding.UTF8.GetString(field);
                    }
                    break;
                }
                case 5:
                {
                    if (data.Length - position < 4)
                    {
                        return false;
                    }
                    // 32-bit fields on this stream are floats.
                    float f = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(position, 4));
                    position += 4;
                    double numeric = Widen(f);
                    switch (fieldNumber)
                    {
                        case 2: price = numeric; break;
                        case 8: changePercent = numeric; break;
                        case 10: dayHigh = numeric; break;
                        case 11: dayLow = numeric; break;
                        case 12: change = numeric; break;
                        case 16: previousClose = numeric; break;
                    }
                    break;
                }
                default:
                    return false; // wire types 3/4 (groups) never appear here; bail rather than guess.
            }
        }

        // A message without a symbol is rejected whatever else it held.
        if (string.IsNullOrEmpty(symbol))
        {
            return false;
        }

        pricing = new YahooPricing(
            symbol,
            price is > 0 ? price : null,
            DateTimeOffset.FromUnixTimeMilliseconds(timeMilliseconds),
            quoteType,
            marketHours,
            change,
            changePercent,
            dayHigh > 0 ? dayHigh : null,
            dayLow > 0 ? dayLow : null,
            previousClose > 0 ? previousClose : null,
            priceHint);
        return true;
    }

    /// <summary>Widens via the float's round-trip text so 1.23f becomes 1.23 rather than
    /// 1.2300000190734863; non-finite values become NaN.</summary>
    private static double Widen(float value)
    {
        return float.IsFinite(value)
            ? double.Parse(value.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
            : double.NaN;
    }

    /// <summary>
    /// Maps 0, 1, 2, 3 to 0, -1, 1, -2: the low bit carries the sign and the rest the magnitude.
    /// </summary>
    private static long ZigZag(ulong value) => (long)(value >> 1) ^ -(long)(value & 1);

    private static bool TryReadVarint(ReadOnlySpan<byte> data, ref int position, out ulong value)
    {
        value = 0;
        // Shifts 0 to 63 allow at most 10 bytes; a tenth byte that still has its continuation bit
        // set makes the read fail.
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (position >= data.Length)
            {
                return false;
            }
            byte b = data[position++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                return true;
            }
        }
        return false;
    }
}
