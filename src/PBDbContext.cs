/*
 * EF Core context over the operator, account and staff tables; Program registers it on SQLite and
 * also hands it out as the plain DbContext that repositories ask for.
 */
using CN.ZYProcess.Renletia.Domain.PBs;
using Microsoft.EntityFrameworkCore;

namespace ZYProcess_Renletia_PU_Verify_N
{
    /// <summary>
    /// 基础资料数据库（SQLite 替代 SQL Server），表名与实体同名
    /// </summary>
    public class PBDbContext : DbContext
    {
        public PBDbContext(DbContextOptions<PBDbContext> options) : base(options)
        {
        }

        public DbSet<PB_OPERATOR> PB_OPERATOR { get; set; }
        public DbSet<PB_ACCOUNT> PB_ACCOUNT { get; set; }
        public DbSet<PB_STAFF> PB_STAFF { get; set; }
    }
}
