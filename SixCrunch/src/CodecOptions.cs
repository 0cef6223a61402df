namespace SixCrunch;

/// <summary>
/// Parsed key/value options handed to a codec. Lookups are case-insensitive, and a name stored with an empty
/// value is a flag. Codecs declare the parameters they accept via <see cref="CodecDescriptor.Parameters"/>.
/// </summary>
public sealed class CodecOptions
{
    public static CodecOptions None { get; } = new(null);

    private readonly Dictionary<string, string> _values;

    public CodecOptions(IEnumerable<KeyValuePair<string, string>>? values = null)
    {
        // Keys compare case-insensitively, so a later "max" overwrites an earlier "MAX" with the
        // last value kept.
        _values = new(StringComparer.OrdinalIgnoreCase);
        if (values is not null)
        {
            foreach (var pair in values)
            {
                _values[pair.Key] = pair.Value;
            }
        }
    }

    public bool Has(string name) => _values.ContainsKey(name);

    public string? Get(string name) => _values.TryGetValue(name, out var v) ? v : null;

    /// <summary>Return the option <paramref name="name"/>, or <paramref name="default"/> when it is absent.</summary>
    public string? GetString(string name, string? @default) => _values.TryGetValue(name, out var v) ? v : @default;

    public int GetInt(string name, int @default)
    {
        if (!_values.TryGetValue(name, out var v))
        {
            return @default;
        }

        if (string.IsNullOrWhiteSpace(v))
        {
            return @default;
        }

        // A leading '$' or '0x' marks a hexadecimal number.
        var trimmed = v.Trim();
        string digits;
        System.Globalization.NumberStyles style;
        // Hex examples: "$C000" and "0xc000" both give 49152; "-5" parses as -5 since Integer
        // allows a sign.
        if (trimmed[0] == '$')
        {
            // A lone "$" or "0x" leaves empty digits, which fail to parse and yield the default.
            digits = trimmed[1..];
            style = System.Globalization.NumberStyles.HexNumber;
        }
        else if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            digits = trimmed[2..];
            style = System.Globalization.NumberStyles.HexNumber;
        }
        else
        {
            digits = trimmed;
            style = System.Globalization.NumberStyles.Integer;
        }
        // Overflow or bad digits return the default rather than throwing.
        if (!int.TryParse(digits, style, System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            return @default;
        }
        return n;
    }

    /// <summary>Read <paramref name="name"/>=XXXX, a load address at most <paramref name="max"/> (default 65535); null if absent.</summary>
    public int? GetAddress(string name, int max = 65535)
    {
        if (!_values.TryGetValue(name, out var v))
        {
            return null;
        }

        // A blank or unparsable value becomes -1, so it is rejected below instead of being taken
        // as address 0.
        int n = (v?.Trim() ?? "").Length == 0 ? -1 : GetInt(name, -1);
        // Example: with max 65535, "$FFFF" passes and "$10000" (65536) throws.
        if (n < 0 || n > max)
        {
            throw new System.IO.InvalidDataException(
                $"{name}= expects an address 0-${max:x4}, got '{v}'.");
        }
        return n;
    }

    public bool GetFlag(string name, bool @default = false)
    {
        if (!_values.TryGetValue(name, out var v))
        {
            return @default;
        }

        // A bare flag token is stored as an empty value, which means true.
        if (string.IsNullOrEmpty(v))
        {
            return true;
        }

        // Any other value, including "0", "no" or an unrecognised word, reads as false.
        return v.Equals("1", StringComparison.Ordinal)
               || v.Equals("true", StringComparison.OrdinalIgnoreCase)
               || v.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || v.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A copy of these options with <paramref name="name"/> set to <paramref name="value"/>.</summary>
    public CodecOptions With(string name, string value)
    {
        // Copies the values so the original options stay unchanged; an existing key differing only
        // in case is replaced.
        var copy = new Dictionary<string, string>(_values, StringComparer.OrdinalIgnoreCase)
        {
            [name] = value
        };
        return new CodecOptions(copy);
    }
}
