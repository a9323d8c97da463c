namespace DRADEREX.Eclipse.Models.Dtos;

/// <summary>
/// The update channel, as read and written by api/supervisor/channel.
/// </summary>
public class ChannelDto
{
    public string Channel { get; set; } = "";
}
