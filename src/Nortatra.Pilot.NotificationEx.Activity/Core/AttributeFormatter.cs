/*
 * Builds a new dictionary of cloned attribute values in which each value whose attribute, found by
 * name in the given type, has a configured format gets its string form rewritten with
 * string.Format. With no type, the clones come back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Welletec.Pilot.Common;
using Welletec.Pilot.DataClasses;

namespace Nortatra.Pilot.NotificationEx.Activity.Core
{
    public class AttributeFormatter
    {
        public static IReadOnlyDictionary<string, DValue> Format(INType objectType,
            IReadOnlyDictionary<string, DValue> values)
        {

            // Clones every value before any change, so formatting writes StrValue on the copies
            // held in the new dictionary; a null values argument throws here.
            var newValues = values.ToDictionary(k => k.Key, v => v.Value.Clone());
            if (objectType == null)
            {
                return newValues;
            }
            foreach(var valuePair in newValues)
            {
                // The string Equals comparison is ordinal and case-sensitive; a value whose name
                // matches no attribute of the type passes through unformatted.
                var attribute = objectType.Attributes.FirstOrDefault(a => a.Name.Equals(valuePair.Key));
                if (attribute == null)
                {
                    continue;
                }
                var attrSetting = attribute.ParsedConfiguration();
                var format = attrSetting.Format;
                if (string.IsNullOrEmpty(format))
                {
                    continue;
                }
                // A format that does not fit the value raises FormatException, which is swallowed:
                // the value keeps whatever StrValue it had when the exception arose, and the loop
                // moves on.
                try
                {
                    // Only one typed value is formatted, tried in the order double, date, integer.
                    // Example: format "{0:N2}" with DoubleValue 1234.5 gives "1,234.50" under an
                    // en-US current culture.
                    if (valuePair.Value.DoubleValue.HasValue)
                    {
                        valuePair.Value.StrValue = string.Format(format, valuePair.Value.DoubleValue.Value);
                    }
                    else if (valuePair.Value.DateValue.HasValue)
                    {
                        valuePair.Value.StrValue = string.Format(format, valuePair.Value.DateValue.Value);
                    }
                    else if (valuePair.Value.IntValue.HasValue)
                    {
                        valuePair.Value.StrValue = string.Format(format, valuePair.Value.IntValue.Value);
                    }
                    else
                    {
                        // When none of those is set, a string value is formatted first; if a
                        // decimal is also present, its result, in the configured culture or else
                        // the current one, overwrites it.
                        if (valuePair.Value.StrValue != null)
                            valuePair.Value.StrValue = string.Format(format, valuePair.Value.StrValue);
                        if (valuePair.Value.DecimalValue != null)
                        {
                            var cultureCode = attrSetting.Culture;
                            var cultureInfo = !string.IsNullOrEmpty(cultureCode)
                                ? new CultureInfo(cultureCode)
                                : CultureInfo.CurrentCulture;
                            valuePair.Value.StrValue = string.Format(cultureInfo, format, valuePair.Value.DecimalValue);
                        }
                    }
                }
                catch (FormatException)
                {
                }
            }
            return newValues;

        }
    }
}
