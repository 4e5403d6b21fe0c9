/*
 * Command-line demo that rebuilds a SQLite database file, creates one Fruit row per argument
 * through a generic DataService, and then prints the results of its read, update and delete calls
 * in order. FruitContextFactory builds a new FruitContext on each call, always against the same
 * file. The service gets that factory rather than a context.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SharedCode.Data.Example
{
    public class Fruit
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class FruitContext : DbContext
    {
        public FruitContext(DbContextOptions options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Fruit is registered here rather than through a DbSet property; by EF Core convention
            // its Id property becomes the primary key.
            modelBuilder.Entity<Fruit>();
        }
    }

    public class FruitContextFactory : IDbContextFactory<DbContext>
    {
        /// <summary>
        /// Each call returns a new context on example.db in the working directory, and the caller
        /// must dispose it.
        /// </summary>
        public DbContext CreateDbContext()
        {
            return new FruitContext(new DbContextOptionsBuilder().UseSqlite("Data Source=example.db").Options);
        }
    }

    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // With no names there is nothing to create, and fruits[0] below would throw, so the
            // program exits with code 1 instead.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: SharedCode.Data.Example NAME [NAME...]");
                return 1;
            }

            var factory = new FruitContextFactory();
            using (var context = factory.CreateDbContext())
            {
                // Dropping and then recreating the database starts every run from an empty table,
                // so rows from earlier runs never show up.
                context.Database.EnsureDeleted();
                context.Database.EnsureCreated();
            }

            var service = new DataService<Fruit>(factory);
            var fruits = new Fruit[args.Length];
            for (var i = 0; i < args.Length; i++)
            {
                fruits[i] = await service.Create(new Fruit { Name = args[i] });
                Console.WriteLine($"Create: {fruits[i].Id} {fruits[i].Name}");
            }

            Console.WriteLine($"Get(): {string.Join(", ", await service.Get().Select(f => f.Name).ToArrayAsync())}");
            var first = fruits[0];
            Console.WriteLine($"Get({first.Id}): {(await service.Get(first.Id))?.Name}");
            Console.WriteLine($"Get(name has 'a'): {string.Join(", ", await service.Get(f => f.Name.Contains('a')).Select(f => f.Name).ToArrayAsync())}");
            Console.WriteLine($"Query(name has 'a').Count(): {service.Query(f => f.Name.Contains('a')).Count()}");
            // The change is made on the object that Create returned, and Update then receives that
            // same object.
            first.Name = first.Name.ToUpperInvariant();
            Console.WriteLine($"Update: {(await service.Update(first)).Name}");
            // ^1 is the last element; with one argument it is the same object as first, so both
            // deletes below aim at one row.
            var last = fruits[^1];
            Console.WriteLine($"Delete({last.Name}): {await service.Delete(last)}");
            Console.WriteLine($"Delete({first.Id}): {await service.Delete(first.Id)}");
            Console.WriteLine($"Get(): {string.Join(", ", await service.Get().Select(f => f.Name).ToArrayAsync())}");
            return 0;
        }
    }
}
