/*
 * Generic EF Core repository over DataBaseModel: reads return untracked lists, and each write
 * calls SaveChanges at once. Startup registers it as transient, so each instance works on the
 * context of the scope that resolved it.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using DBModel = Nortatra.Loodsman.Telegram.Bot.EntityFramework.DataBaseModel;

namespace Nortatra.Loodsman.Telegram.Bot.Repositories
{
    public class Repository<T> : IRepository<T> where T : class
    {
        private DBModel _context;
        private DbSet<T> _dbSet;

        public Repository(DBModel context)
        {
            _context = context;
            _dbSet = context.Set<T>();
        }

        public IEnumerable<T> Get()
        {
            // AsNoTracking returns copies that the context does not track, which is why Update
            // marks the entry itself.
            return _dbSet.AsNoTracking().ToList();
        }

        public IEnumerable<T> Get(Func<T, Boolean> predicate)
        {
            // The predicate is a Func, not an expression, so Enumerable.Where runs: every row is
            // loaded first and then filtered in memory.
            return _dbSet.AsNoTracking().Where(predicate).ToList();
        }

        public T FindById(Int64 id)
        {
            // Find checks the entities the context already tracks before querying the table, and
            // returns null when there is no row with this key.
            return _dbSet.Find(id);
        }

        public void Create(T item)
        {
            _dbSet.Add(item);
            _context.SaveChanges();
        }

        public void Update(T item)
        {
            // Setting the state to Modified attaches a detached entity and marks every property
            // changed, so all columns are written; an entity from FindById works the same way.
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
