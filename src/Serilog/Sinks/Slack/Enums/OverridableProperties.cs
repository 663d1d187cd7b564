/*
 * Lists three custom Slack sink properties: channel, user name and icon.
 */
namespace Serilog.Sinks.Slack.Enums
{
    public enum OverridableProperties
    {
        CustomChannel,
        CustomUserName,
        CustomIcon
    }
}
