/*
 * Puts each synchronous IFreeSql call on the thread pool with Task.Run, so every method returns a
 * task of the call's result. GetListAsync pairs the filtered list with its length.
 */
using FreeSql;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Garretor.Repositories
{
    /// <summary>
    /// The repository over the caller's IFreeSql.
    /// </summary>
    public class FreeSqlRepository : IRepository
    {
        private IFreeSql FreeSql { get; }

        public FreeSqlRepository(IFreeSql freeSql)
        {
            FreeSql = freeSql;
        }

        public Task<int> InsertManyAsync<T>(IEnumerable<T> entities) where T : class
            => Task.Run(() => FreeSql.Insert(entities));

        public Task<(List<T>, int)> GetListAsync<T>(Expression<Func<T, bool>> predicate) where T : class
            => Task.Run(() =>
            {
                // The predicate goes to the IFreeSql select, and the count is taken from the list
                // it returns.
                var list = FreeSql.Select<T>().Where(predicate).ToList();
                return (list, list.Count);
            });

        public Task<int> DeleteManyAsync<T>(IEnumerable<long> ids) where T : class
            => Task.Run(() => FreeSql.Delete<T>(ids));
    }
}
