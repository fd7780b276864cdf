/*
 * Entity Framework Core context over a SQLite file holding the Settings table of SettingModel
 * rows. The file path comes from ConnectionString, set through the constructor or the field before
 * first use, because OnConfiguring reads it when the context is configured.
 */
using CloudPackManager.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;

namespace CloudPackManager.Services
{
    public class SettingContext : DbContext
    {
        public virtual DbSet<SettingModel> Settings { get; set; }
        public string ConnectionString = "";
        public SettingContext()
        {
        }
        public SettingContext(string connection)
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
    }
}
