/*
 * A store of entities by type: insert a batch, list by predicate together with a count, and delete
 * by long Id.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Garretor.Repositories
{
    public interface IRepository
    {
        Task<int> InsertManyAsync<T>(IEnumerable<T> entities) where T : class;
        Task<(List<T>, int)> GetListAsync<T>(Expression<Func<T, bool>> predicate) where T : class;
        Task<int> DeleteManyAsync<T>(IEnumerable<long> ids) where T : class;
    }
}
