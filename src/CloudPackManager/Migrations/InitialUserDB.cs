/*
 * Builds a user's own database: an Options table for per-user settings and a CPItems table with
 * one column for each stored property of CloudPacksItem. The column names must match the model's
 * property names exactly. Renaming a property without a new migration therefore breaks the mapping
 * between the class and its table.
 */
using CloudPackManager.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CloudPackManager.Migrations
{
    /// <summary>Creates the Options and CPItems tables of a user's CPManager.db (LMDbContext).</summary>
    [DbContext(typeof(LMDbContext))]
    [Migration("20210311000000_InitialUserDB")]
    public class InitialUserDB : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // These columns are lowercase, matching UserOptionModel's id, default_path,
            // skip_wf_cache and is_start_auto. The two flags are stored as INTEGER 0 or 1 and
            // cannot be null.
            migrationBuilder.CreateTable(
                name: "Options",
                columns: table => new
                {
                    id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    default_path = table.Column<string>(type: "TEXT", nullable: true),
                    skip_wf_cache = table.Column<bool>(type: "INTEGER", nullable: false),
                    is_start_auto = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_Options", x => x.id));

            // Child_Items gets no column because CloudPacksItem marks it NotMapped. Values such as
            // price, sound_count and date_added are strings in the model, so they are stored as
            // TEXT. Any SQL ordering on them is therefore by text, so '10' sorts before '9'. Only
            // total_file_count, download_count and add2newdb are non-nullable.
            migrationBuilder.CreateTable(
                name: "CPItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    SKU = table.Column<string>(type: "TEXT", nullable: true),
                    company = table.Column<string>(type: "TEXT", nullable: true),
                    library_name = table.Column<string>(type: "TEXT", nullable: true),
                    library_title = table.Column<string>(type: "TEXT", nullable: true),
                    short_description = table.Column<string>(type: "TEXT", nullable: true),
                    price = table.Column<string>(type: "TEXT", nullable: true),
                    sale = table.Column<string>(type: "TEXT", nullable: true),
                    promo_text = table.Column<string>(type: "TEXT", nullable: true),
                    sound_count = table.Column<string>(type: "TEXT", nullable: true),
                    format = table.Column<string>(type: "TEXT", nullable: true),
                    sample_rate = table.Column<string>(type: "TEXT", nullable: true),
                    date_added = table.Column<string>(type: "TEXT", nullable: true),
                    has_alt_version = table.Column<string>(type: "TEXT", nullable: true),
                    category = table.Column<string>(type: "TEXT", nullable: true),
                    keywords = table.Column<string>(type: "TEXT", nullable: true),
                    details_short = table.Column<string>(type: "TEXT", nullable: true),
                    details_long = table.Column<string>(type: "TEXT", nullable: true),
                    emails = table.Column<string>(type: "TEXT", nullable: true),
                    splits = table.Column<string>(type: "TEXT", nullable: true),
                    stripeID = table.Column<string>(type: "TEXT", nullable: true),
                    image_uri = table.Column<string>(type: "TEXT", nullable: true),
                    downloadpath = table.Column<string>(type: "TEXT", nullable: true),
                    total_file_count = table.Column<int>(type: "INTEGER", nullable: false),
                    download_count = table.Column<int>(type: "INTEGER", nullable: false),
                    add2newdb = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_CPItems", x => x.Id));
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // CPItems is dropped before Options, the reverse of Up. There are no keys between the
            // two tables, so this order is not required by constraints.
            migrationBuilder.DropTable(name: "CPItems");
            migrationBuilder.DropTable(name: "Options");
        }
    }
}
