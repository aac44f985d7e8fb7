/*
 * Checks that the seeder can build the whole schema and the default data on an empty PostgreSQL
 * database, and that running it again changes nothing. A local function seeds in a fresh scope,
 * counts the rows of every non-owned entity type, checks the default admin, the built-in
 * templates, the revocation rules and the alert configurations, and returns the counts. The test
 * runs it twice and compares the two dictionaries. The admin's id and password hash are added as
 * an extra key, so the comparison also fails if a rerun recreates the admin or rehashes its
 * password.
 */
using System.Collections;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Templates;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Tests;

public class DataTests
{
    [Fact]
    public async Task Seeder_builds_database_from_nothing_and_reruns_without_changes()
    {
        var admin = PgAdmin;
        var name = "teldabex_data_" + Guid.NewGuid().ToString("N");
        await ExecAsync(admin, $"CREATE DATABASE \"{name}\"");
        try
        {
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:PostgreSql"] = new NpgsqlConnectionStringBuilder(admin) { Database = name, Pooling = false }.ConnectionString,
            }).Build();
            var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(config);
            services.AddTeldaBexData(config);
            // One provider serves both runs, so they share a configuration, while each run opens
            // its own scope and so gets a fresh DbContext whose tracked entities cannot hide what
            // the database holds.
            await using var provider = services.BuildServiceProvider();

            async Task<Dictionary<string, int>> SeedAndReadAllAsync()
            {
                await using var scope = provider.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<DatabaseSeeder>().SeedAsync();
                var db = scope.ServiceProvider.GetRequiredService<TeldaBexDbContext>();
                var counts = new Dictionary<string, int>();
                // Owned types are skipped because they are read together with their owner rather
                // than through a set of their own.
                foreach (var type in db.Model.GetEntityTypes().Where(t => !t.IsOwned()))
                {
                    // Selects every mapped column, so a column the migrations never created fails here.
                    var set = (IEnumerable)typeof(DbContext).GetMethod(nameof(DbContext.Set), Type.EmptyTypes)!
                        .MakeGenericMethod(type.ClrType).Invoke(db, null)!;
                    // Count enumerates the set, so every row is loaded, and every mapped column is
                    // selected along with it.
                    counts[type.Name] = set.Cast<object>().Count();
                }

                var user = await db.AdminUsers.SingleAsync(u => u.Username == "admin");
                Assert.True(user.IsActive && user.MustChangePassword && user.Role == "admins");
                // The stored hash must verify against the documented default password, so a rerun
                // that rehashed or replaced it would fail here or in the count comparison.
                Assert.True(BCrypt.Net.BCrypt.Verify("TeldaBex-Change-Me!", user.PasswordHash));
                counts["admin:" + user.Id + user.PasswordHash] = 1;

                var templates = await db.CertificateTemplates.Where(t => t.IsBuiltIn).Select(t => t.Id).ToListAsync();
                Assert.All(BuiltInTemplates.AllIncludingInternal, t => Assert.Contains(t.Id, templates));
                var rules = await db.RevocationRules.Select(r => r.RuleType).ToListAsync();
                // The rule types are sorted, so insertion order does not matter. The list must
                // hold exactly these four, so a duplicate rule from a rerun fails the check.
                Assert.Equal(["CertificateAgeLimit", "DeviceHeartbeatExpired", "ExpiryApproachingAlert", "ManualHold"], rules.Order());
                var alerts = scope.ServiceProvider.GetRequiredService<IAlertConfigRepository>();
                foreach (var eventType in new[] { AlertEventType.CertExpiryWarning, AlertEventType.CaExpiryWarning, AlertEventType.AgentNotSeen })
                    Assert.NotEmpty(await alerts.GetEnabledByEventTypeAsync(eventType));
                return counts;
            }

            var first = await SeedAndReadAllAsync();
            // The second run's dictionary must match the first entry for entry, so a changed row
            // count or a new admin id or hash breaks the equality.
            Assert.Equal(first, await SeedAndReadAllAsync());
        }
        finally
        {
            await ExecAsync(admin, $"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)");
        }
    }
}
