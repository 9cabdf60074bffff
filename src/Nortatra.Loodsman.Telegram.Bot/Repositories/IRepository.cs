/*
 * Declares a generic data-access contract: read all or filtered items, create, update, remove, and
 * look one up by a 64-bit id.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Nortatra.Loodsman.Telegram.Bot.Repositories
{
    public interface IRepository<T> where T : class
    {
        IEnumerable<T> Get();
        IEnumerable<T> Get(Func<T, Boolean> predicate);
        void Update(T item);
        void Create(T item);
        void Remove(T item);
        T FindById(Int64 id);
    }
}
