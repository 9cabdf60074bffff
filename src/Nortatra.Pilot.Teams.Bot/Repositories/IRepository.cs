/*
 * Defines a generic create, read, update and delete contract for an entity set whose key is a
 * string.
 */
using System;
using System.Collections.Generic;

namespace Nortatra.Pilot.Teams.Bot.Repositories
{
    public interface IRepository<T> where T : class
    {
        void Create(T item);

        T FindById(string id);

        IEnumerable<T> Get();

        IEnumerable<T> Get(Func<T, Boolean> predicate);

        void Remove(T item);

        void Update(T item);
    }
}
