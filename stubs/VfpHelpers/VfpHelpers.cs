// Stand-in for the Eclipse Classic licence-file helpers (cont.dat, xlwin.ini). The Classic
// licence format is not reproduced here: TryParse never reads a licence and Encrypt refuses, so
// no licence is ever found or written through this stand-in.
using System;

namespace DRADEREX.Eclipse.Utilities;

/// <summary>The fields of a Classic licence file that the Supervisor reads.</summary>
public class ContDat
{
    public string? V4Name { get; set; }
    public string? SerialNumber { get; set; }
}

public static class VfpHelpers
{
    /// <summary>Always reports that the text is not a licence it can read.</summary>
    public static (bool Success, ContDat? ContDat) TryParse(string text) => (false, null);

    /// <summary>Always refuses: writing a Classic licence is not available here.</summary>
    public static string Encrypt(string plaintext) =>
        throw new NotSupportedException("Writing Eclipse Classic licence files is not available in this build.");
}
