/*
 * Answers only the CurrentDate keyword, with the current local time, or with the text *** when the
 * provider is deferred. Any other keyword gives null.
 */
using Welletec.Pilot.DataClasses;
using System;

namespace Nortatra.Pilot.NotificationEx.Activity.Providers
{
    public class CurrentDateProvider : INumeratorKeywordProvider<INObject>
    {
        public const string CURRENT_DATE_KEYWORD = @"CurrentDate";

        private readonly bool _deferred;

        public CurrentDateProvider(bool deferred) => _deferred = deferred;

        public object GetValue(INObject obj, string keyword)
        {
            return keyword == CURRENT_DATE_KEYWORD ? _deferred ? "***" : (object)DateTime.Now : null;
        }
    }

}
