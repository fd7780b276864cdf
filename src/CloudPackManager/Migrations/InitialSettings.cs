/*
 * Creates the Settings table behind SettingModel, with an autoincrement integer key plus the last
 * user, sign-in flag, password, download path and theme colour. Up creates the table and Down
 * drops it. The DbContext attribute ties this step to SettingContext, so Entity Framework applies
 * it to that context's database.
 */
using CloudPackManager.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CloudPackManager.Migrations
{
    /// <summary>Creates the Settings table of Settings.db (SettingContext).</summary>
    [DbContext(typeof(SettingContext))]
    [Migration("20210311000000_InitialSettings")]
    public class InitialSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no boolean type, so Signed_In is stored as a non-nullable INTEGER holding
            // 0 or 1. Every text column allows null, which matches the plain string properties of
            // SettingModel.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    User_Id = table.Column<string>(type: "TEXT", nullable: true),
                    Signed_In = table.Column<bool>(type: "INTEGER", nullable: false),
                    Last_User = table.Column<string>(type: "TEXT", nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    Last_Download_Path = table.Column<string>(type: "TEXT", nullable: true),
                    Last_Theme_Color = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_Settings", x => x.Id));
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "Settings");
        }
    }
}
