/*
 * Entity Framework Core context over a SQLite file with two tables: CPItems for catalogue items
 * and Options for user options. The file path comes from ConnectionString, set through the
 * constructor or the field before the first query, because OnConfiguring reads it then.
 */
using CloudPackManager.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;

namespace CloudPackManager.Services
{
    public class LMDbContext : DbContext
    {
        public virtual DbSet<CloudPacksItem> CPItems { get; set; }
        public virtual DbSet<UserOptionModel> Options { get; set; }
        public string ConnectionString = "";

        public LMDbContext()
        {
        }
        public LMDbContext(string connection)
        {
            ConnectionString = connection;
        }
        protected override void OnConfiguring(DbContextOptionsBuilder optionBuilder)
        {
            var builder = new SqliteConnectionStringBuilder();
            builder.DataSource = ConnectionString;
            var connection = new SqliteConnection(builder.ToString());

            optionBuilder.UseSqlite(connection, true);
        }
        /// <summary>
        /// Maps each entity to a fixed table name under the default schema "core", keyed on Id for
        /// items and id for options, before the base mapping runs.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.HasDefaultSchema("core");

            modelBuilder.Entity<UserOptionModel>().ToTable("Options").HasKey(s => s.id);
            modelBuilder.Entity<CloudPacksItem>().ToTable("CPItems").HasKey(s => s.Id);

            base.OnModelCreating(modelBuilder);
        }
    }
}
