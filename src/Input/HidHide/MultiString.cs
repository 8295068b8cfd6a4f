using System.Text;

namespace ControllerMapper.Input.HidHide;

/// <summary>
/// Codec for the null-separated, double-terminated UTF-16 string lists used by the HidHide
/// driver (and by Windows REG_MULTI_SZ values).
/// </summary>
public static class MultiString
{
    /// <summary>
    /// Null and empty values are skipped, since an empty entry would end the list early. For
    /// example, ["ab"] becomes "ab\0\0", which is 8 bytes, and an empty input becomes 2 bytes.
    /// </summary>
    public static byte[] Encode(IEnumerable<string> values)
    {
        var sb = new StringBuilder();
        foreach (var value in values.Where(value => !string.IsNullOrEmpty(value)))
        {
            sb.Append(value).Append('\0');
        }

        sb.Append('\0');
        return Encoding.Unicode.GetBytes(sb.ToString());
    }

    public static IReadOnlyList<string> Decode(byte[] buffer, int length)
    {
        // Rounds down to whole UTF-16 characters, so a length of 7 decodes 6 bytes.
        // RemoveEmptyEntries then drops the terminators.
        var chars = Math.Min(length, buffer.Length) / 2 * 2;
        return Encoding.Unicode.GetString(buffer, 0, chars)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }
}
