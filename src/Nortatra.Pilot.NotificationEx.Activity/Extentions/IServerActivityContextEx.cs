/*
 * Extension methods that read an activity's Params dictionary, either as a typed value or as a
 * JSON list of strings. When a typed value can't be produced, the method records an error message
 * in Errors under the parameter name.
 */
using Welletec.Pilot.ServerExtensions.SDK;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nortatra.Pilot.NotificationEx.Activity.Extentions
{
    internal static class IServerActivityContextEx
    {
        /// <summary>
        /// Nullable enums are unwrapped, so both E and E? are parsed by name without regard to
        /// case, and a null value gives default with no error. Any other type must already be
        /// stored as a T. A missing key or a mismatched type stores an error under name and returns
        /// default.
        /// </summary>
        public static T GetValue<T>(this IServerActivityContext activity, string name)
        {
            if (activity.Params.TryGetValue(name, out var value))
            {
                var typeT = typeof(T);
                var nullableType = Nullable.GetUnderlyingType(typeT);
                if (nullableType != null && nullableType.IsEnum)
                    typeT = nullableType;
                if (typeT.IsEnum)
                {
                    if (value == null)
                        return default(T);
                    return (T)Enum.Parse(typeT, value.ToString(), ignoreCase: true);
                }
                else
                {
                    if (value is T typeVal)
                        return typeVal;
                }
            }
            activity.Errors[name] = $"Activity error - missed parameter '{name}'.";
            return default(T);
        }

        /// <summary>
        /// A missing key gives an empty sequence. Otherwise the value's text is parsed as a JSON
        /// array of strings, e.g. ["a","b"].
        /// </summary>
        public static IEnumerable<string> GetStringCollection(this IServerActivityContext activity, string name)
        {
            if (!activity.Params.TryGetValue(name, out var value))
                return Enumerable.Empty<string>();

            return JsonConvert.DeserializeObject<List<string>>(value.ToString());


        }

    }
}
