/*
 * Maps the administration entities onto the database and seeds one tenant's reference data: two
 * languages, one organisation, two roles, one group type and two groups. Every TranslatedProperty
 * column is stored as JSON text through the converter and comparer nested below. A user's group
 * links live only in the Membership table, keyed by user and group. Group.Users, Group.Role,
 * Group.GroupRoleId and User.Groups stay in memory, and the user data service fills and reads
 * them. The seed rows go in when the schema is created, as Program does with EnsureCreated.
 */
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Synemex.Tenant.Core.Models;
using System.Text.Json;

namespace Administration.Data
{
    public class EFCoreODataProvider : DbContext
    {
        /// <summary>
        /// Fixed ids let seed rows refer to each other; the tests send the same tenant id in their
        /// requests.
        /// </summary>
        private static readonly Guid SeedTenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
        private static readonly Guid SeedOrganisationId = Guid.Parse("22222222-2222-2222-2222-222222222222");
        private static readonly Guid SeedGroupTypeId = Guid.Parse("33333333-3333-3333-3333-333333333333");

        public EFCoreODataProvider(DbContextOptions<EFCoreODataProvider> options) : base(options)
        {
        }

        public DbSet<Organisation> Organisations { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<GroupType> GroupTypes { get; set; }
        public DbSet<Group> Groups { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<Membership> Memberships { get; set; }
        /// <summary>
        /// Tenant languages carry no key or tenant id on the class; both are shadow properties set
        /// up in OnModelCreating.
        /// </summary>
        public DbSet<LocalizationModel> TenantLanguages { get; set; }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Applies the JSON converter and comparer to every TranslatedProperty in every entity,
            // so no property needs its own mapping.
            configurationBuilder.Properties<TranslatedProperty>().HaveConversion<TranslatedPropertyConverter, TranslatedPropertyComparer>();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Memberships are stored in their own table; a group's role is that of one membership.
            modelBuilder.Entity<User>().Ignore(u => u.Groups);
            // None of these is a column; GroupRoleId is filled per user by
            // UserDataService.GetUserById from the membership's RoleId.
            modelBuilder.Entity<Group>().Ignore(g => g.Users).Ignore(g => g.Role).Ignore(g => g.GroupRoleId);
            // The composite key allows one membership per user and group; EF Core refuses to track
            // a second entity for a pair that is already tracked in the same context.
            modelBuilder.Entity<Membership>().HasKey(m => new { m.UserId, m.GroupId });

            // A tenant's languages keep the order of their Id.
            modelBuilder.Entity<LocalizationModel>(language =>
            {
                // Id and TenantId exist only in the model; queries reach them through EF.Property,
                // and Id gives the language order.
                language.Property<int>("Id");
                language.Property<Guid>("TenantId");
                language.HasKey("Id");
                // Seed rows are anonymous objects because shadow properties cannot be set on a
                // LocalizationModel instance; en is the single default language.
                language.HasData(
                    new { Id = 1, TenantId = SeedTenantId, Name = "en", Default = true },
                    new { Id = 2, TenantId = SeedTenantId, Name = "nl", Default = false });
            });

            // OrgRef1, Student and GroupRef1 are the values that the tests' template rows resolve
            // against.
            modelBuilder.Entity<Organisation>().HasData(
                new Organisation { OrganisationId = SeedOrganisationId, TenantId = SeedTenantId, Reference = "OrgRef1" });
            modelBuilder.Entity<Role>().HasData(
                new Role { RoleId = Guid.Parse("44444444-4444-4444-4444-444444444441"), OrganisationId = SeedOrganisationId, Reference = "Student", Name = Translated("Student", "Leerling") },
                new Role { RoleId = Guid.Parse("44444444-4444-4444-4444-444444444442"), OrganisationId = SeedOrganisationId, Reference = "Teacher", Name = Translated("Teacher", "Leraar") });
            modelBuilder.Entity<GroupType>().HasData(
                new GroupType { GroupTypeId = SeedGroupTypeId, OrganisationId = SeedOrganisationId, Name = Translated("group", "groep") });
            // Both groups belong to the seeded organisation and group type; their names and
            // descriptions carry both seeded languages.
            modelBuilder.Entity<Group>().HasData(
                new Group { GroupId = Guid.Parse("55555555-5555-5555-5555-555555555551"), Reference = "GroupRef1", OrganisationId = SeedOrganisationId, GroupTypeId = SeedGroupTypeId, Name = Translated("Group 1", "Groep 1"), Description = Translated("First group", "Eerste groep") },
                new Group { GroupId = Guid.Parse("55555555-5555-5555-5555-555555555552"), Reference = "GroupRef2", OrganisationId = SeedOrganisationId, GroupTypeId = SeedGroupTypeId, Name = Translated("Group 2", "Groep 2"), Description = Translated("Second group", "Tweede groep") });
        }

        /// <summary>
        /// Builds a seed text in the two seeded languages, en and nl.
        /// </summary>
        private static TranslatedProperty Translated(string en, string nl)
        {
            return new TranslatedProperty { ["en"] = en, ["nl"] = nl };
        }

        /// <summary>
        /// Stores every translated property as its JSON text.
        /// </summary>
        public class TranslatedPropertyConverter : ValueConverter<TranslatedProperty, string>
        {
            /// <summary>
            /// Writes the JSON from TranslatedProperty.ToString and reads it back with default
            /// serializer options; EF Core handles null values itself and does not pass them to the
            /// converter.
            /// </summary>
            public TranslatedPropertyConverter()
                : base(value => value.ToString(), text => JsonSerializer.Deserialize<TranslatedProperty>(text, (JsonSerializerOptions)null))
            {
            }
        }

        /// <summary>
        /// Compares translated properties by their JSON text and snapshots them as copies.
        /// </summary>
        public class TranslatedPropertyComparer : ValueComparer<TranslatedProperty>
        {
            /// <summary>
            /// Equality and hash use the JSON text, so {"en":"a","nl":"b"} and {"nl":"b","en":"a"}
            /// count as different. The snapshot is a fresh copy, which lets EF Core see an in-place
            /// edit of a tracked dictionary as a change.
            /// </summary>
            public TranslatedPropertyComparer()
                : base((left, right) => Convert.ToString(left) == Convert.ToString(right),
                    value => Convert.ToString(value).GetHashCode(),
                    value => value == null ? null : JsonSerializer.Deserialize<TranslatedProperty>(value.ToString(), (JsonSerializerOptions)null))
            {
            }
        }
    }
}
