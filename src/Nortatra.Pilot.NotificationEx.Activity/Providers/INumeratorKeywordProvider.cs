/*
 * Supplies the value NumeratorFormatter substitutes for each keyword of an object.
 */
namespace Nortatra.Pilot.NotificationEx.Activity.Providers
{
    public interface INumeratorKeywordProvider<in T>
    {
        object GetValue(T obj, string keyword);
    }
}
