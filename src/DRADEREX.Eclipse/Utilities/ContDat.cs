namespace DRADEREX.Eclipse.Utilities;

/// <summary>
/// The fields of an Eclipse Classic licence record (cont.dat), each as stored: left-justified and
/// space-padded to its width.
/// </summary>
public class ContDat
{
    public string V4Name { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string MultiUCode { get; set; } = string.Empty;
}
