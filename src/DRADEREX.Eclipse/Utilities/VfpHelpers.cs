using System.Text;

namespace DRADEREX.Eclipse.Utilities;

/// <summary>
/// The codec of the Eclipse Classic licence files. A record is laid out as
/// <c>V4NAME</c> + name(30) + <c>SERIALNBR</c> + serial(18) + <c>MULTIUCODE</c> + code(12); it is
/// stored as its code page 1252 bytes, each shifted by a key byte chosen by its position, written
/// as two hex digits, so the file stays within code page 1252.
/// </summary>
public static class VfpHelpers
{
    private static readonly byte[] Key = Encoding.ASCII.GetBytes("DRADEREX-Eclipse");

    private static readonly (string Label, int Width)[] Fields = [("V4NAME", 30), ("SERIALNBR", 18), ("MULTIUCODE", 12)];

    private static Encoding Latin1252
    {
        get
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }
    }

    /// <summary>
    /// Encodes text for a licence file.
    /// </summary>
    public static string Encrypt(string plaintext)
    {
        var bytes = Latin1252.GetBytes(plaintext);
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = (byte)(bytes[i] + Key[i % Key.Length] + i);
        }

        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Decodes the text of a licence file and reads its record; false when the text is not an
    /// encoded record.
    /// </summary>
    public static (bool Success, ContDat? ContDat) TryParse(string text)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromHexString(text.Trim());
        }
        catch (FormatException)
        {
            return (false, null);
        }

        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = (byte)(bytes[i] - Key[i % Key.Length] - i);
        }

        var plaintext = Latin1252.GetString(bytes);
        var values = new string[Fields.Length];
        var position = 0;
        for (var f = 0; f < Fields.Length; f++)
        {
            var (label, width) = Fields[f];
            if (plaintext.Length < position + label.Length + width
                || string.CompareOrdinal(plaintext, position, label, 0, label.Length) != 0)
            {
                return (false, null);
            }

            values[f] = plaintext.Substring(position + label.Length, width);
            position += label.Length + width;
        }

        return (true, new ContDat { V4Name = values[0], SerialNumber = values[1], MultiUCode = values[2] });
    }
}
