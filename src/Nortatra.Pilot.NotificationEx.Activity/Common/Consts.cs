/*
 * Groups six public string constants whose values are parameter names: subscribers, message,
 * source types, target, ignore list and target types.
 */
namespace Nortatra.Pilot.NotificationEx.Activity.Common
{
    internal class Consts
    {
        public const string SUBSCRIBERS_PARAM = "subscribers";
        public const string MESSAGE_PARAM = "message";
        public const string SOURCETYPES_PARAM = "sourceTypes";
        public const string TARGET_PARAM = "target";
        public const string IGNORELIST_PARAM = "ignoreList";
        public const string TARGETTYPES_PARAM = "targetTypes";
    }
}
