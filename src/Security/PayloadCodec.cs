namespace DrariLia.Core.Security;

public static class PayloadCodec
{
    /// <summary>This build's release channel, sent to the update service and checked in its reply.</summary>
    public const string ChannelId = "stable";
}
