/*
 * Declares generic create, long-id lookup, listing, filtering, removal and update operations over
 * reference-type items T.
 */
using System;
using System.Collections.Generic;

namespace Nortatra.Pilot.Telegram.Bot.Repositories
{
    public interface IRepository<T> where T : class
    {
        void Create(T item);
        T FindById(long id);
        IEnumerable<T> Get();
        IEnumerable<T> Get(Func<T, bool> predicate);
        void Remove(T item);
        void Update(T item);
    }
}
