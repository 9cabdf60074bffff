/*
 * Generic data access over an EF Core context, bound for every entity type in Startup. Reads are
 * untracked and copied into lists. Create, Update and Remove each write at once with their own
 * SaveChanges call.
 */
using Microsoft.EntityFrameworkCore;
using Nortatra.Pilot.Telegram.Bot.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nortatra.Pilot.Telegram.Bot.Repositories
{
    public class RepositoryBase<T> : IRepository<T> where T : class
    {
        private DbContext _context;

        private DbSet<T> _dbSet;

        public RepositoryBase(SubscribersContext context)
        {
            _context = context;
            _dbSet = context.Set<T>();
        }

        public IEnumerable<T> Get() => _dbSet.AsNoTracking().ToList();

        /// <summary>
        /// The predicate is a delegate rather than an expression, so every row is loaded first and
        /// then filtered in memory.
        /// </summary>
        public IEnumerable<T> Get(Func<T, bool> predicate) => _dbSet.AsNoTracking().Where(predicate).ToList();

        public T FindById(long id) => _dbSet.Find(id);

        public void Create(T item)
        {
            _dbSet.Add(item);
            _context.SaveChanges();
        }

        public void Update(T item)
        {
            _context.Entry(item).State = EntityState.Modified;
            _context.SaveChanges();
        }

        public void Remove(T item)
        {
            _dbSet.Remove(item);
            _context.SaveChanges();
        }
    }
}
