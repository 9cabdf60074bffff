/*
 * Resolves a keyword to the value of the object's attribute of the same name, or to null when
 * there is none.
 */
using Welletec.Pilot.DataClasses;

namespace Nortatra.Pilot.NotificationEx.Activity.Providers
{
    public class AttributeKeywordProvider : INumeratorKeywordProvider<INObject>
    {
        public object GetValue(INObject obj, string keyword)
        {
            return obj.Attributes.TryGetValue(keyword, out var dValue) ? dValue.Value : null;
        }
    }

}
