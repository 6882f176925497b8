// 替代：ABP 框架的仓储接口 Volo.Abp.Domain.Repositories.IRepository<TEntity, TKey>（Volo.Abp.Ddd.Domain 包此处不可得）。
// 只含代码调用的 GetQueryableAsync()，实现转交 EF Core：DbContext 中 TEntity 的集合即为查询源。
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace Volo.Abp.Domain.Repositories
{
    /// <summary>
    /// Has only GetQueryableAsync; ABP's interface also declares insert, update and delete members.
    /// </summary>
    public interface IRepository<TEntity, TKey> where TEntity : class
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
    }

    public class EfCoreRepository<TEntity, TKey> : IRepository<TEntity, TKey> where TEntity : class
    {
        private readonly DbContext _dbContext;

        public EfCoreRepository(DbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public Task<IQueryable<TEntity>> GetQueryableAsync()
        {
            return Task.FromResult<IQueryable<TEntity>>(_dbContext.Set<TEntity>());
        }
    }
}
