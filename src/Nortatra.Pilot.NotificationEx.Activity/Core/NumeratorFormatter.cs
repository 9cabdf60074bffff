using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Nortatra.Pilot.NotificationEx.Activity.Providers;

namespace Nortatra.Pilot.NotificationEx.Activity.Core
{
    /// <summary>
    /// Turns named placeholders such as "{year}" into positional ones and fills them from the
    /// keyword provider.
    /// </summary>
    public class NumeratorFormatter<T>
    {
        /// <summary>
        /// Matches an opening brace plus identifier when preceded by an even number of braces, so
        /// escaped "{{name" is skipped but "{{{name" still counts.
        /// </summary>
        private static readonly Regex FormatRegex = new Regex(@"(?<!\{)(?>\{\{)*\{[a-zA-Z_$][a-zA-Z_.$0-9]*",
            RegexOptions.Compiled);
        private readonly INumeratorKeywordProvider<T> _keywordProvider;
        public NumeratorFormatter(INumeratorKeywordProvider<T> keywordProvider)
        {
            _keywordProvider = keywordProvider;
        }

        public string Format(T obj, string formatString)
        {
            var args = new List<object>();
            var map = new Dictionary<string, string>();
            foreach (Match m in FormatRegex.Matches(formatString))
            {
                if (map.ContainsKey(m.Value)) continue;
                var name = m.Value.Trim('{');
                var value = _keywordProvider.GetValue(obj, name);
                // A repeated keyword keeps its first index. Example: "{a}-{b}-{a}" maps "{a}" to
                // "{0}" and "{b}" to "{1}".
                map.Add(m.Value, m.Value.Replace(name, args.Count.ToString()));
                args.Add(value);
            }
            // Each match is replaced on its own, so "{a" leaves the longer "{ab}" to its own keyword.
            var newFormatString = FormatRegex.Replace(formatString, m => map[m.Value]);
            
            // Format specifiers after the name, as in "{n:D4}", survive because only the name part
            // was replaced.
            return string.Format(CultureInfo.CurrentCulture, newFormatString, args.ToArray());
        }
    }
}
