/*
 * Runs the user and group spreadsheet jobs end to end over HTTP against a test host. xUnit builds
 * a new class instance for each test, so each test gets its own temporary SQLite file, seeded at
 * start-up. Helpers fetch templates and exports as workbooks, post edited sheets for validation
 * and post the resulting records for import. Assertions then check the database or the exported
 * sheets. Cell positions follow the template header; for example, column 3 is FirstName(nl).
 */
using Administration.Data;
using Administration.Data.Models.DTO;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Json;
using Xunit;

namespace Administration.Tests
{
    /// <summary>
    /// Runs the jobs over HTTP through the program as it joins its classes, each test on a
    /// database file of its own that holds the reference data.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Same literal as the seeded tenant id, so templates and lookups find the seeded
        /// organisation, roles, groups and languages.
        /// </summary>
        private const string Tenant = "11111111-1111-1111-1111-111111111111";
        /// <summary>
        /// A new folder per test instance keeps each test's database file apart.
        /// </summary>
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
        private readonly WebApplicationFactory<Program> _factory;
        private readonly HttpClient _client;

        public JobTests()
        {
            _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host =>
                host.UseSetting("ConnectionStrings:Administration", $"Data Source={_folder.FullName}/test.db;Pooling=False"));
            _client = _factory.CreateClient();
        }

        public void Dispose()
        {
            // The factory is disposed first, stopping the host before its database file is
            // deleted.
            _factory.Dispose();
            _folder.Delete(true);
        }

        [Fact]
        public async Task UsersTemplateHasTheExpectedHeaderRow()
        {
            var sheet = await Template("users");

            // Translated properties get one column per seeded language in Id order, ignored
            // properties get none, and one group pair ends the row, for 11 columns.
            Assert.Equal(new[] { "UserIdentifier", "FirstName(en)", "FirstName(nl)", "LastName(en)", "LastName(nl)", "Email", "OrgReference", "OrganisationRole", "ExternalIdentifier", "GroupReference1", "GroupRole1" }, Row(sheet, 1));
        }

        [Fact]
        public async Task UsersTemplateUploadedUnchangedValidatesWithOnlyAWarning()
        {
            // The template holds one example row, which validates into exactly one result.
            var result = Assert.Single(await Validate<UserRecord>("users", await Template("users")));

            Assert.True(result.IsValid);
            // A warning alone keeps IsValid true, since only Error messages count.
            Assert.Equal("Warning", Assert.Single(result.Messages).MessageType);
            // The example's single group pair yields one resolved entry.
            Assert.Single(result.ImportObject.GroupRoleIdDictionary);
        }

        [Fact]
        public async Task ImportedUsersAreStoredWithGroupAndRoleAndUpdatedWhenImportedAgain()
        {
            // The first import creates the user; the second, validated afresh, updates the same
            // user, and the database still holds one user and one membership.
            Assert.Equal("Success", Assert.Single((await ImportTemplateUsers()).Messages).MessageType);
            Assert.Equal("Success", Assert.Single((await ImportTemplateUsers()).Messages).MessageType);

            using var scope = _factory.Services.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<EFCoreODataProvider>();
            var user = Assert.Single(dbContext.Users);
            var membership = Assert.Single(dbContext.Memberships);
            Assert.Equal(user.UserId, membership.UserId);
            // The template's example row names GroupRef1 with role Student, and Student as the
            // organisation role too.
            Assert.Equal("GroupRef1", dbContext.Groups.Find(membership.GroupId).Reference);
            Assert.Equal("Student", dbContext.Roles.Find(membership.RoleId).Reference);
            Assert.Equal("Student", dbContext.Roles.Find(user.RoleId).Reference);
        }

        [Fact]
        public async Task ExportHoldsTheStoredUsers()
        {
            await ImportTemplateUsers();

            var sheet = await Sheet($"/api/export/users?tenantId={Tenant}");

            // The header plus one stored user makes 2 the last used row.
            Assert.Equal(2, sheet.LastRowUsed().RowNumber());
            // Export writes a translated property as one column of JSON text, not one column per
            // language.
            Assert.Equal("""{"en":"John (en)","nl":"John (nl)"}""", Row(sheet, 2)[1]);
            // Skip(3) passes UserIdentifier, FirstName and LastName.
            Assert.Equal(new[] { "john.doe@example.com", "OrgRef1", "Student", "ExtId123" }, Row(sheet, 2).Skip(3));
        }

        [Fact]
        public async Task GroupTemplateValidatesImportsAndExports()
        {
            var results = await Validate<GroupRecord>("groups", await Template("groups"));
            Assert.True(Assert.Single(results).IsValid);

            // The validated records go back unchanged as the import body.
            var imported = await Import("groups", results.Select(r => r.ImportObject));
            Assert.Equal("Example Group (en) successfully imported", Assert.Single(imported.Messages).Message);

            var sheet = await Sheet($"/api/export/groups?tenantId={Tenant}");
            // The header, two seeded groups and the imported one make four rows; the test expects
            // the imported group last.
            Assert.Equal(4, sheet.LastRowUsed().RowNumber());
            // Contains is used because the Name cell holds the JSON of both languages.
            Assert.Contains("Example Group (nl)", Row(sheet, 4)[0]);
            // Skip(4) passes Name, Description, StartDate and EndDate.
            Assert.Equal(new[] { "OrgRef1", "group" }, Row(sheet, 4).Skip(4));
        }

        [Fact]
        public async Task GroupPairsAreReadUntilTheFirstMissingIndexAndOtherHeadersDoNotMatch()
        {
            var sheet = await Template("users");
            // Columns 12 and 13 extend the header with a second group pair; its role is given as
            // the Dutch seeded name of the Teacher role.
            sheet.Cell(1, 12).Value = "GroupReference2";
            sheet.Cell(1, 13).Value = "GroupRole2";
            sheet.Cell(2, 12).Value = "GroupRef2";
            sheet.Cell(2, 13).Value = "Leraar";
            var record = Assert.Single(await Validate<UserRecord>("users", sheet)).ImportObject;
            // Both pairs are read, in index order.
            Assert.Equal(new[] { "GroupRef1", "GroupRef2" }, record.GroupRoleDictionary.Keys);
            Assert.Equal(2, record.GroupRoleIdDictionary.Count);

            // Renumbering the added pair to 3 leaves index 2 absent, so reading stops after pair
            // 1. The extra headers then make the whole sheet fail to match, giving one result with
            // no record and one message.
            sheet.Cell(1, 12).Value = "GroupReference3";
            sheet.Cell(1, 13).Value = "GroupRole3";
            var mismatch = Assert.Single(await Validate<UserRecord>("users", sheet));
            Assert.Null(mismatch.ImportObject);
            Assert.Equal("The Excel spreadsheet headers do not match the expected format.", Assert.Single(mismatch.Messages).Message);
        }

        [Fact]
        public async Task BlankTranslationIsRequired()
        {
            var sheet = await Template("users");
            // Column 3 is FirstName(nl) in the header order; clearing it leaves that language
            // blank.
            sheet.Cell(2, 3).Clear();

            var result = Assert.Single(await Validate<UserRecord>("users", sheet));

            Assert.False(result.IsValid);
            Assert.Contains(result.Messages, m => m.MessageType == "Error" && m.Message == "FirstName is required for language: nl");
        }

        [Fact]
        public async Task EmailMatchWinsOverTheIdentifier()
        {
            await ImportTemplateUsers();
            var sheet = await Template("users");
            // Only the identifier changes; the email still matches the stored user, which is
            // reported and fills UserId.
            sheet.Cell(2, 1).Value = "UnknownIdentifier";

            var result = Assert.Single(await Validate<UserRecord>("users", sheet));

            Assert.Equal("A user with this email exists. This will update the existing user.", Assert.Single(result.Messages).Message);
            Assert.NotNull(result.ImportObject.UserId);
        }

        [Fact]
        public async Task UnknownOrganisationRoleGroupAndGroupTypeAreNamedInErrors()
        {
            var users = await Template("users");
            // Columns 8, 10 and 11 are OrganisationRole, GroupReference1 and GroupRole1; each
            // unknown value gets its own message naming it.
            users.Cell(2, 8).Value = "Janitor";
            users.Cell(2, 10).Value = "NoGroup";
            users.Cell(2, 11).Value = "Nobody";
            var userMessages = Assert.Single(await Validate<UserRecord>("users", users)).Messages.Select(m => m.Message);
            Assert.Contains("The role 'Janitor' does not exist in the organisation.", userMessages);
            Assert.Contains("Role with reference Nobody doesn't exist or doesn't belong to the user's organisation.", userMessages);
            Assert.Contains("Group with reference NoGroup doesn't exist.", userMessages);

            var groups = await Template("groups");
            // For groups, column 8 is GroupTypeName and column 7 is OrgReference.
            groups.Cell(2, 8).Value = "NoType";
            Assert.Equal("No group type with this name", Assert.Single(Assert.Single(await Validate<GroupRecord>("groups", groups)).Messages).Message);
            // With an unknown organisation only the organisation message comes back, although the
            // type is still unknown too.
            groups.Cell(2, 7).Value = "NoOrg";
            Assert.Equal("No organisation can be found with this reference.", Assert.Single(Assert.Single(await Validate<GroupRecord>("groups", groups)).Messages).Message);
        }

        [Fact]
        public async Task ImportOfAUserWhoseIdNamesNoStoredUserGivesOneError()
        {
            var record = Assert.Single(await Validate<UserRecord>("users", await Template("users"))).ImportObject;
            // A random UserId names no stored user, so the import has no user to load for an
            // update.
            record.UserId = Guid.NewGuid();

            var result = await Import("users", new[] { record });

            var message = Assert.Single(result.Messages);
            Assert.Equal("Error", message.MessageType);
            Assert.Equal("Failed to create John (en) Doe (en)", message.Message);
            // The failure shows as one Error message, and nothing counts as imported.
            Assert.Empty(result.ImportedObjects);
        }

        [Fact]
        public async Task ImportWithNoDefaultLanguageNamesTheUserInTheFirstLanguage()
        {
            using (var scope = _factory.Services.CreateScope())
            {
                var dbContext = scope.ServiceProvider.GetRequiredService<EFCoreODataProvider>();
                // Single needs exactly one default language, which the seed provides; after this
                // step no language is the default.
                dbContext.TenantLanguages.Single(l => l.Default).Default = false;
                dbContext.SaveChanges();
            }

            // The expected text is literal, double space included; the names come from en, the
            // first language by Id.
            Assert.Equal("John (en) Doe (en)  successfully imported", Assert.Single((await ImportTemplateUsers()).Messages).Message);
        }

        private async Task<IXLWorksheet> Template(string records)
        {
            return await Sheet($"/api/import/template/{records}?tenantId={Tenant}");
        }

        private async Task<IXLWorksheet> Sheet(string url)
        {
            var response = await _client.GetAsync(url);
            // Checks the spreadsheet content type before opening the first worksheet.
            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType.MediaType);
            return new XLWorkbook(await response.Content.ReadAsStreamAsync()).Worksheet(1);
        }

        private async Task<List<ValidationResult<T>>> Validate<T>(string records, IXLWorksheet sheet)
        {
            var stream = new MemoryStream();
            // The edited workbook is saved to memory and sent as the form field file, the name the
            // validate endpoint binds.
            sheet.Workbook.SaveAs(stream);
            var form = new MultipartFormDataContent { { new ByteArrayContent(stream.ToArray()), "file", "sheet.xlsx" } };
            var response = await _client.PostAsync($"/api/import/validate/{records}?tenantId={Tenant}", form);
            return await response.Content.ReadFromJsonAsync<List<ValidationResult<T>>>();
        }

        private async Task<ImportReturnResult> Import<T>(string records, IEnumerable<T> importObjects)
        {
            // Records are posted as a JSON array to the import route.
            var response = await _client.PostAsJsonAsync($"/api/import/{records}?tenantId={Tenant}", importObjects);
            return await response.Content.ReadFromJsonAsync<ImportReturnResult>();
        }

        private async Task<ImportReturnResult> ImportTemplateUsers()
        {
            var results = await Validate<UserRecord>("users", await Template("users"));
            // A validate-then-import round trip of the unchanged users template.
            return await Import("users", results.Select(r => r.ImportObject));
        }

        private static string[] Row(IXLWorksheet sheet, int row)
        {
            // Cells run to the last used column of the whole sheet, so every row has the same
            // width and blank cells read as empty strings.
            return sheet.Row(row).Cells(1, sheet.LastColumnUsed().ColumnNumber()).Select(c => c.GetString()).ToArray();
        }
    }
}
