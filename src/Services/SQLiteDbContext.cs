/*
 * EF Core context whose OnConfiguring points every instance at the SQLite file MyDatabase.db, with
 * sets for users and refer jobs.
 */
using Microsoft.EntityFrameworkCore;
using SmartReferPACS.Models;

namespace SmartReferPACS.Services
{
    public class SQLiteDbContext : DbContext
    {
        public DbSet<User> Users { get; set; }

        public DbSet<ReferDicom> ReferJob { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => optionsBuilder.UseSqlite("Filename=MyDatabase.db");
    }
}
