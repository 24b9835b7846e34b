/*
 * Wires the data services and one DbContext over SQLite, creates the database and its seed rows at
 * start, then exposes four spreadsheet endpoints for each record type. Scoped services share one
 * DbContext within a request.
 */
using Administration.Data;
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Services;
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Text.Json;

// ExcelDataReader needs the code-page encodings registered, for .xlsx sheets too.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton<IConnectionProvider, ConnectionProvider>();
// The connection string comes from the singleton provider inside the options callback, so tests
// can override it through configuration.
builder.Services.AddDbContext<EFCoreODataProvider>((services, options) =>
    options.UseSqlite(services.GetRequiredService<IConnectionProvider>().GetConnectionString()));
builder.Services.AddScoped<IOrganisationDataService, OrganisationDataService>();
builder.Services.AddScoped<IGroupTypeDataService, GroupTypeDataService>();
builder.Services.AddScoped<IRoleDataService, RoleDataService>();
builder.Services.AddScoped<ITenantDataService, TenantDataService>();
builder.Services.AddScoped<IUserDataService, UserDataService>();
builder.Services.AddScoped<IGroupDataService, GroupDataService>();
builder.Services.AddScoped<IImportExportService, ImportExportService>();
// One shared options instance with web defaults (camelCase names, case-insensitive reading) for
// any service that asks for it.
builder.Services.AddSingleton(new JsonSerializerOptions(JsonSerializerDefaults.Web));

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // Creates the schema and HasData rows only when the database does not exist; an existing
    // database is left unchanged, schema included.
    scope.ServiceProvider.GetRequiredService<EFCoreODataProvider>().Database.EnsureCreated();
}

const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

// Maps template, validate, import and export routes under the given segment, such as
// /api/import/template/users; tenantId comes from the query string.
void MapJobs<T>(string records) where T : IImportRecord, new()
{
    app.MapGet($"/api/import/template/{records}", async (string tenantId, IImportExportService service) =>
        Results.File(await service.GenerateImportTemplate<T>(tenantId), Xlsx, $"{records}-template.xlsx"));
    // The upload arrives as the form field file; antiforgery is turned off because form-file
    // binding otherwise requires antiforgery checks, and no antiforgery middleware is set up here.
    app.MapPost($"/api/import/validate/{records}", async (string tenantId, IFormFile file, IImportExportService service) =>
        await service.ValidateImportRecordsFromStream<T>(file.OpenReadStream(), tenantId)).DisableAntiforgery();
    app.MapPost($"/api/import/{records}", async (string tenantId, List<T> importObjects, IImportExportService service) =>
        await service.ImportRecords(importObjects, tenantId));
    // Export binds tenantId as a Guid, so a value that does not parse fails binding before the
    // service runs.
    app.MapGet($"/api/export/{records}", async (Guid tenantId, IImportExportService service) =>
        Results.File(await service.ExportRecords<T>(tenantId), Xlsx, $"{records}.xlsx"));
}

MapJobs<UserRecord>("users");
MapJobs<GroupRecord>("groups");

app.Run();
