/*
 * Thrown by the dispatcher's initialization when settings lack a queue name; it offers the three
 * standard Exception constructors.
 */
using System;

namespace Nortatra.Loodsman.NotificationService.Core.Exceptions
{
    internal class NoQueueSpecifiedException : Exception
    {
        public NoQueueSpecifiedException()
        {
        }

        public NoQueueSpecifiedException(string message) : base(message)
        {
        }

        public NoQueueSpecifiedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
