/*
 * Entity Framework context over a SQLite file of sound rows. The path given to the constructor
 * becomes the data source. On configuring, it opens a connection with SQLite extension loading
 * enabled and hands ownership of that connection to the context.
 */
using CloudPackManager.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace CloudPackManager.Services
{
    public class CPDbContext : DbContext
    {
        public string ConnectionString = "";
        public CPDbContext() { }
        public CPDbContext(string connection) {
            ConnectionString = connection;
        }
        public DbSet<SoundModel> sound { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionBuilder)
        {
            var builder = new SqliteConnectionStringBuilder() { DataSource = ConnectionString };
            var connection = new SqliteConnection(builder.ToString());
            connection.EnableExtensions(true);
            optionBuilder.UseSqlite(connection, true);
        }
    }
}
