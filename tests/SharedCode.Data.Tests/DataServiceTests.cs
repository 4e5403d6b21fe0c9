/*
 * xUnit tests for the generic DataService<T>, each run against its own SQLite in-memory database.
 * xUnit builds a new DataServiceTests instance per test, so each test gets a fresh
 * TestContextFactory with empty tables, and Dispose closes the connection, which discards that
 * database. Item has an optional Part navigation that enters the model only through Item; the
 * update test uses it to check how a change to the child is handled. Seed inserts three items in a
 * fixed order that the listing assertions rely on.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SharedCode.Data.Tests
{
    public class Part
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public Part? Part { get; set; }
    }

    public class TestContext : DbContext
    {
        public TestContext(DbContextOptions options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Only Item is registered. Part joins the model through the Item.Part navigation and
            // gets its own table, plus a nullable foreign key on Item.
            modelBuilder.Entity<Item>();
        }
    }

    // One in-memory database, open for the test, seen by every context made.
    public sealed class TestContextFactory : IDbContextFactory<DbContext>, IDisposable
    {
        /// <summary>
        /// With Data Source=:memory: each separate connection would get its own empty database, so
        /// contexts receive this connection object rather than a connection string.
        /// </summary>
        private readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");

        public TestContextFactory()
        {
            // The connection is opened before any context uses it, so EF Core leaves it open
            // between contexts. EnsureCreated then builds the schema once.
            this.connection.Open();
            using var context = this.CreateDbContext();
            context.Database.EnsureCreated();
        }

        public DbContext CreateDbContext()
        {
            return new TestContext(new DbContextOptionsBuilder().UseSqlite(this.connection).Options);
        }

        public void Dispose()
        {
            // Closing the only connection discards the in-memory database and all its rows.
            this.connection.Dispose();
        }
    }

    public sealed class DataServiceTests : IDisposable
    {
        private readonly TestContextFactory factory = new TestContextFactory();
        private readonly DataService<Item> service;

        public DataServiceTests()
        {
            this.service = new DataService<Item>(this.factory);
        }

        public void Dispose()
        {
            this.factory.Dispose();
        }

        [Fact]
        public async Task CreateSavesAndReturnsTheGeneratedKey()
        {
            var item = await this.service.Create(new Item { Name = "apple" });

            // In a fresh table SQLite assigns 1 to the first insert, so a nonzero Id shows that
            // the generated key reached the returned entity.
            Assert.NotEqual(0, item.Id);
            Assert.Equal("apple", this.service.Query().Single(i => i.Id == item.Id).Name);
        }

        [Fact]
        public async Task GetByKeyGivesTheEntityOrNull()
        {
            var item = await this.service.Create(new Item { Name = "pear" });

            Assert.Equal("pear", (await this.service.Get(item.Id))?.Name);
            // Only one row exists, with key 1, so the key 2 matches no row.
            Assert.Null(await this.service.Get(item.Id + 1));
        }

        [Fact]
        public async Task GetStreamsAllOrTheMatching()
        {
            await this.Seed();

            // No ordering is applied, so the expected order rests on rows coming back in insertion
            // order.
            Assert.Equal(new[] { "apple", "pear", "fig" }, await this.service.Get().Select(i => i.Name).ToArrayAsync());
            Assert.Equal(new[] { "pear" }, await this.service.Get(i => i.Name == "pear").Select(i => i.Name).ToArrayAsync());
        }

        [Fact]
        public async Task QueryGivesAllOrTheMatchingToCompose()
        {
            await this.Seed();

            Assert.Equal(3, this.service.Query().Count());
            // "fig" has no 'p', so two names remain, and OrderBy fixes them as apple then pear.
            Assert.Equal(new[] { "apple", "pear" }, this.service.Query(i => i.Name.Contains('p')).OrderBy(i => i.Name).Select(i => i.Name).ToArray());
        }

        [Fact]
        public async Task UpdateSavesTheRootButNotItsChild()
        {
            var item = await this.service.Create(new Item { Name = "apple", Part = new Part { Name = "stem" } });
            item.Name = "APPLE";
            item.Part!.Name = "leaf";

            await this.service.Update(item);

            // Include loads Part from the database rather than relying on the object changed
            // above, and Single also checks that only one Item exists.
            var saved = this.service.Query().Include(i => i.Part).Single();
            Assert.Equal("APPLE", saved.Name);
            // The child keeps its stored name, so the test expects Update to write only the root's
            // changes.
            Assert.Equal("stem", saved.Part!.Name);
        }

        [Fact]
        public async Task DeleteByKeyRemovesTheRowOrGivesFalse()
        {
            var item = await this.service.Create(new Item { Name = "fig" });

            Assert.True(await this.service.Delete(item.Id));
            // A second delete of the same key finds no row and is expected to return false.
            Assert.False(await this.service.Delete(item.Id));
            Assert.Equal(0, this.service.Query().Count());
        }

        [Fact]
        public async Task DeleteEntityRemovesItsRow()
        {
            var item = await this.service.Create(new Item { Name = "fig" });

            Assert.True(await this.service.Delete(item));
            Assert.Equal(0, this.service.Query().Count());
        }

        private async Task Seed()
        {
            foreach (var name in new[] { "apple", "pear", "fig" })
            {
                await this.service.Create(new Item { Name = name });
            }
        }
    }
}
