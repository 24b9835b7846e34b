/*
 * Moves user and group records between Excel workbooks and the data services. It builds import
 * templates, reads uploaded sheets into records, validates those records against organisations,
 * roles, groups and group types, imports them, and exports existing records. Translated text
 * properties span one column per tenant language, named Property(Language), and user sheets may
 * end with numbered GroupReferenceN/GroupRoleN column pairs. Callers are expected to run
 * ValidateImportRecordsFromStream and then pass the validated records to ImportRecords, because
 * validation writes the resolved ids (organisation, role, user, group type, group-role map) that
 * import reads. Templates, the header check and row reading all walk typeof(T).GetProperties() and
 * skip ExcelIgnore properties, so the column order they agree on comes from that shared property
 * order.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using ClosedXML.Excel;
using ExcelDataReader;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.OData.Edm;
using Synemex.Tenant.Core.Models;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Reflection;
using System.Text.Json;

namespace Administration.Data.Services
{
    public class ImportExportService : IImportExportService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly IOrganisationDataService _organisationDataService;
        private readonly IGroupTypeDataService _groupTypeDataService;
        private readonly IUserDataService _userDataService;
        private readonly IGroupDataService _groupDataService;
        private readonly IRoleDataService _roleDataService;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        private readonly ITenantDataService _tenantDataService;
        private readonly EFCoreODataProvider _dbContext;
        public ImportExportService(IConnectionProvider connectionProvider,
            JsonSerializerOptions jsonSerializerOptions, 
            IOrganisationDataService organisationDataService, 
            IGroupTypeDataService groupTypeDataService,
            IGroupDataService groupDataService,
            IUserDataService userDataService,
            IRoleDataService roleDataService,
            ITenantDataService tenantDataService,
            EFCoreODataProvider dbContext,
            ILogger<ImportExportService> log
            )
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _organisationDataService = organisationDataService;
            _groupTypeDataService = groupTypeDataService;
            _groupDataService = groupDataService;
            _userDataService = userDataService;
            _roleDataService = roleDataService;
            _tenantDataService = tenantDataService;
            _dbContext = dbContext;
            _logger = log;
        }

        /// <summary>
        /// Reads the first worksheet of an uploaded workbook into T records and returns one
        /// validation result per data row, or a single header error. The first row is consumed as
        /// headers, so only data rows reach the loop. tenantId must parse as a Guid, or Guid.Parse
        /// throws before any row is read.
        /// </summary>
        public async Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId) where T : IImportRecord, new()
        {
            var validationResults = new List<ValidationResult<T>>();

            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                var result = reader.AsDataSet(new ExcelDataSetConfiguration
                {
                    ConfigureDataTable = _ => new ExcelDataTableConfiguration
                    {
                        UseHeaderRow = true
                    }
                });

                // Only the first sheet is read, and any further sheets in the workbook are
                // ignored.
                var worksheet = result.Tables[0];
                var rowCount = worksheet.Rows.Count;
                var records = new List<T>();
                var properties = typeof(T).GetProperties();
                var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
                var actualHeaders = worksheet.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
                // The expected headers depend on the tenant's languages and on which
                // GroupReferenceN/GroupRoleN pairs the upload contains, so a sheet with extra
                // group pairs can still match.
                var expectedHeaders = GetExpectedHeaders<T>(properties, languages, actualHeaders);

                // Compare headers
                if (!expectedHeaders.SequenceEqual(actualHeaders))
                {
                    // Return an error indicating that the headers don't match
                    var headerMismatchResult = new ValidationResult<T>
                    {
                        ImportObject = default(T),
                        Messages = new List<ValidationMessage>
                        {
                            new ValidationMessage
                            {
                                MessageType = "Error",
                                Message = "The Excel spreadsheet headers do not match the expected format."
                            }
                        }
                    };
                    // The mismatch result carries no import object and returns at once, so no rows
                    // are read or validated.
                    validationResults.Add(headerMismatchResult);
                    return validationResults;
                }

                // UseHeaderRow removed the header from Rows, so rowCount counts data rows only and
                // i starts at the first data row.
                for (int i = 0; i < rowCount; i++)
                {
                    var row = worksheet.Rows[i];
                    var record = new T();

                    foreach (var property in properties)
                    {
                        // Skipping ExcelIgnore properties here, as GetExpectedHeaders also does,
                        // keeps the read columns aligned with the checked headers.
                        if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                        {
                            // A translated property is rebuilt from its per-language columns. An
                            // empty cell leaves that language out instead of storing an empty
                            // string, and the required-language check in ValidateImportRecords
                            // then reports it.
                            if (property.PropertyType == typeof(TranslatedProperty))
                            {
                                var translatedProperty = new TranslatedProperty();
                                foreach (var language in languages)
                                {
                                    // Column names follow Property(Language), e.g. FirstName(en),
                                    // and a language with no column in the sheet is skipped.
                                    var columnName = $"{property.Name}({language.Name})";
                                    if (row.Table.Columns.Contains(columnName))
                                    {
                                        var translatedValue = row[columnName];
                                        if (translatedValue != null && translatedValue != DBNull.Value)
                                        {
                                            translatedProperty[language.Name] = translatedValue.ToString();
                                        }
                                    }
                                }
                                property.SetValue(record, translatedProperty);
                            }

                            // The bare-name column is tried for every property, translated ones
                            // included. A sheet that passed the header check normally has no
                            // bare-name column for a translated property, so in practice only
                            // plain properties are filled here.
                            var columnNameSimple = property.Name;
                            if (row.Table.Columns.Contains(columnNameSimple))
                            {
                                var value = row[columnNameSimple];
                                // Blank cells arrive as DBNull and are skipped, so the property
                                // keeps its default value.
                                if (value != null && value != DBNull.Value)
                                {
                            
                                    // Text that DateTimeOffset.TryParse rejects is skipped without
                                    // a message, and the property keeps its default. The template
                                    // writes dates as yyyy-MM-dd, which this parse reads back.
                                    if (property.PropertyType == typeof(DateTimeOffset) || property.PropertyType == typeof(DateTimeOffset?))
                                    {
                                        if (DateTimeOffset.TryParse(value.ToString(), out var dateTimeOffsetValue))
                                        {
                                            property.SetValue(record, dateTimeOffsetValue);
                                        }
                                    }
                                    else
                                    {
                                        // Every other mapped property receives the cell's text, so
                                        // such properties must be string-typed, because
                                        // PropertyInfo.SetValue throws ArgumentException when a
                                        // string is assigned to another type.
                                        property.SetValue(record, value.ToString());
                                    }
                                }
                            }

                        }

                    }
                    // Group memberships are not record properties. They come from the numbered
                    // GroupReferenceN/GroupRoleN columns found in the header.
                    if (record is UserRecord userRecord)
                    {
                        // Only handle GroupRole and GroupReference pairs
                        var groupRoleDictionary = new Dictionary<string, string>();
                        var groupReferenceIndex = 1;
                        // Scanning starts at 1 and stops at the first incomplete pair. For
                        // example, GroupReference1, GroupRole1, GroupReference2 and GroupRole2
                        // give two passes and stop at 3, and a missing GroupRole2 would also hide
                        // any pair numbered 3 or higher.
                        while (true)
                        {
                            var groupReferenceColumn = $"GroupReference{groupReferenceIndex}";
                            var groupRoleColumn = $"GroupRole{groupReferenceIndex}";

                            if (!actualHeaders.Contains(groupReferenceColumn) || !actualHeaders.Contains(groupRoleColumn))
                            {
                                break;
                            }

                            // A blank cell holds DBNull, whose ToString is empty, so the
                            // IsNullOrEmpty check drops slots without a group. If the same
                            // reference appears twice, the later role wins.
                            var groupReference = row[groupReferenceColumn]?.ToString();
                            var groupRole = row[groupRoleColumn]?.ToString();

                            if (!string.IsNullOrEmpty(groupReference))
                            {
                                groupRoleDictionary[groupReference] = groupRole;
                            }

                            groupReferenceIndex++;
                        }

                        // The map is keyed by the group reference text, and ValidateUserRecord
                        // later turns it into group and role ids.
                        userRecord.GroupRoleDictionary = groupRoleDictionary;
                    }


                    records.Add(record);
                }

                // Validation resolves ids against the data services and writes them onto these
                // same record objects, which the caller later hands to ImportRecords.
                validationResults.AddRange(await ValidateImportRecords(records, languages));
            }

            return validationResults;
        }


        /// <summary>
        /// Imports validated records one at a time and collects a success or error message per
        /// record, plus the stored entities. A failure in one record is caught and reported, so the
        /// remaining records are still attempted, and records stored before a failure are not
        /// undone here.
        /// </summary>
        public async Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId) where T : IImportRecord
        {
            var importResult = new ImportReturnResult();

            foreach (var importObject in importObjects)
            {
                try
                {
                    // The write happens before languages are fetched and messages are built, so an
                    // exception after this call is reported as an error even though the record was
                    // already stored.
                    var importedObject = await ImportObject(importObject, tenantId);

                    // Languages are fetched again for every record. The default language, or the
                    // first one when none is marked default, picks which translation appears in
                    // the messages.
                    var tenantLanguages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
                    // If the tenant has no languages, defaultLanguage is null and building the
                    // message throws. The catch below then turns that into an error message for
                    // the record.
                    var defaultLanguage = tenantLanguages.Where(x => x.Default).FirstOrDefault() ?? tenantLanguages.FirstOrDefault();

                    if (importObject is UserRecord userRecord)
                    {
                        // ImportObject returns null when an update target no longer exists, which
                        // lands in the failure branch with a "Failed to create" message.
                        if (importedObject is User user)
                        {
                            var message = new ImportReturnMessage
                            {
                                MessageType = "Success",
                                Message = user.FirstName[defaultLanguage.Name] +" "+ user.LastName[defaultLanguage.Name] + "  successfully imported"
                            };
                            // Only successful records are added to ImportedObjects, while failures
                            // contribute a message only.
                            importResult.ImportedObjects.Add(importedObject);
                            importResult.Messages.Add(message);
                        }
                        else
                        {
                            var errorMessage = new ImportReturnMessage
                            {
                                MessageType = "Error",
                                Message = "Failed to create " + userRecord.FirstName[defaultLanguage.Name] + " " + userRecord.LastName[defaultLanguage.Name]
                            };
                            importResult.Messages.Add(errorMessage);
                        }
                    }

                    // Group records follow the same pattern. ImportObject has no update path for
                    // groups, so each one goes through CreateGroup.
                    if (importObject is GroupRecord groupRecord)
                    {
                        if (importedObject is Group group)
                        {
                            var message = new ImportReturnMessage
                            {
                                MessageType = "Success",
                                Message = group.Name[defaultLanguage.Name] + " successfully imported"
                            };
                            importResult.ImportedObjects.Add(importedObject);
                            importResult.Messages.Add(message);
                        }
                        else
                        {
                            var errorMessage = new ImportReturnMessage
                            {
                                MessageType = "Error",
                                Message = "Failed to create " + groupRecord.Name[defaultLanguage.Name]
                            };
                            importResult.Messages.Add(errorMessage);
                        }
                    }


                }
                catch (Exception ex)
                {
                    // The message names the record type rather than the individual record, e.g.
                    // "Error occurred while creating UserRecord: " followed by the exception text.
                    var message = new ImportReturnMessage
                    {
                        MessageType = "Error",
                        Message = $"Error occurred while creating {typeof(T).Name}: {ex.Message}"
                    };
                    importResult.Messages.Add(message);
                }
            }

            return importResult;
        }

        /// <summary>
        /// Builds a workbook from existing users, or from the tenant's groups, as T records. It
        /// throws unless every record passes the same validation used for imports. The user list
        /// comes from GetUsersForBulkExport without the tenant id, and its items must already be
        /// UserRecord instances for Cast&lt;T&gt; to succeed.
        /// </summary>
        public async Task<byte[]> ExportRecords<T>(Guid tenantId) where T : IImportRecord, new()
        {
            IEnumerable<T> records;

            if (typeof(T) == typeof(UserRecord))
            {
                var users = await _userDataService.GetUsersForBulkExport();
                records = users.Cast<T>();
            }
            else if (typeof(T) == typeof(GroupRecord))
            {
                var groups = await _groupDataService.GetGroupsByTenantId(tenantId);
                // Groups are mapped to records by hand, and the group type keeps only the first
                // value of its translated name.
                records = groups.Select(group => new GroupRecord
                {
                    Name = group.Name,
                    Description = group.Description,
                    StartDate = group.StartDate,
                    EndDate = group.EndDate,
                    OrgReference = group.Organisation.Reference,
                    GroupTypeName = group.GroupType.Name.Values.FirstOrDefault()
                }).Cast<T>().ToList();
            }
            else
            {
                throw new NotSupportedException($"Export for {typeof(T).Name} is not supported.");
            }

            var languages = await _tenantDataService.GetTenantLanguages(tenantId);

            // Export reruns the full import validation, with its per-record lookups, and as a side
            // effect writes the resolved ids onto the records.
            var validationResults = await ValidateImportRecords(records, languages);

            // One invalid record makes the whole export fail with the generic exception in the
            // else branch, and that exception does not include the individual messages.
            if (validationResults.All(x => x.IsValid))
            {
                using (var workbook = new XLWorkbook())
                {
                    // The sheet is named after the type plus "s", e.g. UserRecords. Excel limits
                    // sheet names to 31 characters.
                    var worksheet = workbook.Worksheets.Add(typeof(T).Name + "s");

                    // Headers here are bare property names with one column per property, so a
                    // translated property becomes a single column holding its ToString output,
                    // unlike the per-language columns that the template and the import header
                    // check use.
                    var properties = typeof(T).GetProperties();
                    int col = 1;
                    foreach (var property in properties)
                    {
                        if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                        {
                            worksheet.Cell(1, col).Value = property.Name;
                            col++;
                        }
                    }

                    // ClosedXML cells are 1-based. Row 1 holds the headers, so data starts at row
                    // 2, and col restarts at 1 for each record so values line up under the headers
                    // written with the same filter.
                    int row = 2;
                    foreach (var record in records)
                    {
                        col = 1;
                        foreach (var property in properties)
                        {
                            if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                            {
                                var value = property.GetValue(record);
                                // A null value leaves the cell empty but still advances col, so
                                // later values stay under their own headers.
                                if (value != null)
                                {
                                    worksheet.Cell(row, col).Value = value.ToString();
                                }
                                col++;
                            }
                        }
                        row++;
                    }

                    using (var stream = new MemoryStream())
                    {
                        workbook.SaveAs(stream);
                        // ToArray copies the saved workbook out before the stream is disposed.
                        return stream.ToArray();
                    }
                }
            }
            else
            {
                throw new Exception($"Validation failed for exported {typeof(T).Name}s.");
            }
        }


        /// <summary>
        /// Builds an import workbook for T: a header row in the layout GetExpectedHeaders expects
        /// and, for GroupRecord and UserRecord, an example data row. tenantId must parse as a Guid,
        /// because the language list decides how many columns each translated property spans.
        /// </summary>
        public async Task<byte[]> GenerateImportTemplate<T>(string tenantId) where T : IImportRecord, new()
        {
            using (var workbook = new XLWorkbook())
            {
                // For example, this gives "GroupRecord Import Template", which is within Excel's
                // 31-character sheet name limit.
                var worksheet = workbook.Worksheets.Add(typeof(T).Name + " Import Template");
                var properties = typeof(T).GetProperties();
                var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
                
                int col = 1;
                foreach (var property in properties)
                {
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                    {
                        // A translated property spans one column per tenant language, in the order
                        // the languages are returned, e.g. FirstName(en) then FirstName(fr). The
                        // import check compares in that same order, so the language order must
                        // stay the same between generating a template and uploading it.
                        if (property.PropertyType == typeof(TranslatedProperty))
                        {
                            foreach (var language in languages)
                            {
                                worksheet.Cell(1, col).Value = $"{property.Name}({language.Name})";
                                col++;
                            }
                        }
                        else if (property.Name == "GroupReference" || property.Name == "GroupRole")
                        {
                            // Handle GroupReference and GroupRole to be indexed as GroupReference1 and GroupRole1
                            worksheet.Cell(1, col).Value = $"{property.Name}1";
                            col++;
                        }
                        else
                        {
                            worksheet.Cell(1, col).Value = property.Name;
                            col++;
                        }
                    }
                }

        
                // Types other than GroupRecord and UserRecord get headers only.
                if (typeof(T) == typeof(GroupRecord))
                {
                    GenerateGroupData(worksheet, properties, languages);
                }
      
                if (typeof(T) == typeof(UserRecord))
                {
                    GenerateUserData(worksheet, properties, languages);

                }

                using (var stream = new MemoryStream())
                {
                    workbook.SaveAs(stream);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the headers an upload must match exactly and in order: each non-ignored
        /// property, with translated ones expanded per language, followed by whatever complete
        /// GroupReferenceN/GroupRoleN pairs the upload contains. For example, Name translated into
        /// en and fr plus Email gives Name(en), Name(fr), Email, then GroupReference1, GroupRole1
        /// if both appear in the upload. The pairs are appended for any T, so they must be the last
        /// columns.
        /// </summary>
        private List<string> GetExpectedHeaders<T>(PropertyInfo[] properties, List<LocalizationModel> languages, List<string> actualHeaders)
        {
            var expectedHeaders = new List<string>();

            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                {
                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        foreach (var language in languages)
                        {
                            expectedHeaders.Add($"{property.Name}({language.Name})");
                        }
                    }
                    else
                    {
                        expectedHeaders.Add(property.Name);
                    }
                }
            }

            // Add dynamic headers based on the actual headers found in the spreadsheet
            int groupReferenceIndex = 1;
            // A pair counts only while both columns of index N are present, which matches the scan
            // in ValidateImportRecordsFromStream.
            while (true)
            {
                var groupReferenceColumn = $"GroupReference{groupReferenceIndex}";
                var groupRoleColumn = $"GroupRole{groupReferenceIndex}";

                if (!actualHeaders.Contains(groupReferenceColumn) || !actualHeaders.Contains(groupRoleColumn))
                {
                    break;
                }

                expectedHeaders.Add(groupReferenceColumn);
                expectedHeaders.Add(groupRoleColumn);
                groupReferenceIndex++;
            }

            return expectedHeaders;
        }


        /// <summary>
        /// Produces one result per record, holding the record and its messages, and catches
        /// exceptions per record so one failure never stops the others. Checks run in a fixed
        /// order: organisation, required translations, type-specific lookups, then data
        /// annotations. The organisation step must come first because the later role and group type
        /// lookups use the OrganisationId it sets.
        /// </summary>
        private async Task<List<ValidationResult<T>>> ValidateImportRecords<T>(IEnumerable<T> records, List<LocalizationModel> languages) where T : IImportRecord
        {
            var validationResults = new List<ValidationResult<T>>();

            foreach (var record in records)
            {
                var validationResult = new ValidationResult<T>
                {
                    ImportObject = record,
                    Messages = new List<ValidationMessage>()
                };

                try
                {

                    // Validate OrgReference
                    string orgReference = record.GetOrganisationReference();
                    Guid? organisationId = await _organisationDataService.GetOrganisationIdByReferenceAsync(orgReference);
                    // Both null and Guid.Empty count as not found. In that case OrganisationId
                    // keeps its previous value, and the later role and group type lookups run with
                    // it.
                    if (organisationId != Guid.Empty && organisationId != null)
                    {
                        // Set the OrganisationId
                        record.GetType().GetProperty("OrganisationId")?.SetValue(record, organisationId);
                    }
                    else
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = "No organisation can be found with this reference."
                        });
                    }

                    // Every tenant language is required for every translated property, and a
                    // missing key or an empty string each adds one error. For example, FirstName
                    // filled only for en under tenant languages en and fr gives one error, for fr.
                    // A null TranslatedProperty throws and ends up as the generic catch message.
                    var translatedProperties = typeof(T).GetProperties().Where(p => p.PropertyType == typeof(TranslatedProperty)).ToList();

                    foreach (var property in translatedProperties)
                    {
                        var translatedProperty = (TranslatedProperty)property.GetValue(record);

                        foreach (var language in languages)
                        {
                            if (!translatedProperty.ContainsKey(language.Name) || string.IsNullOrEmpty(translatedProperty[language.Name]))
                            {
                                validationResult.Messages.Add(new ValidationMessage
                                {
                                    MessageType = "Error",
                                    Message = $"{property.Name} is required for language: {language.Name}"
                                });
                            }
                        }
                    }

                    if (record is UserRecord userRecord)
                    {
                        await ValidateUserRecord(validationResult, userRecord, languages);
                    }

                    if (record is GroupRecord groupRecord)
                    {
                        await ValidateGroupRecord(validationResult, groupRecord, languages);
                    }

                    // Data annotations run last with validateAllProperties set to true, so every
                    // annotation on the record is checked, not only Required, and each failure
                    // becomes its own error message.
                    var context = new ValidationContext(record);
                    var validationErrors = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
                    if (!Validator.TryValidateObject(record, context, validationErrors, true))
                    {
                        foreach (var validationError in validationErrors)
                        {
                            validationResult.Messages.Add(new ValidationMessage
                            {
                                MessageType = "Error",
                                Message = validationError.ErrorMessage
                            });
                        }
                    }

                }
                catch (Exception ex)
                {
                    // The exception is logged with full details while the result gets only a
                    // generic message. Messages added before the failure stay in the result.
                    _logger.LogError(ex, "An error occurred during import validation.");

                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = "An unexpected error occurred during validation. Please try again."
                    });
                }

                validationResults.Add(validationResult);
            }

            return validationResults;
        }


        /// <summary>
        /// Resolves the user's identity, organisation role and group roles, writing UserId, RoleId
        /// and GroupRoleIdDictionary onto the record and adding messages to the given result. The
        /// returned value is that same result object.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateUserRecord<T>(ValidationResult<T> validationResult, UserRecord userRecord, List<LocalizationModel> languages)
        {

            // Email is checked first and takes precedence, and the identifier is consulted only
            // when no user has this email. If neither is tried, UserId is left as it was, and
            // ImportObject creates a new user when it is null.
            var existingUser = await _userDataService.GetUserByEmail(userRecord.Email);
            if (existingUser != null)
            {
                userRecord.UserId = existingUser.UserId;
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Information",
                    Message = "A user with this email exists. This will update the existing user."
                });
            }
            else if (userRecord.UserIdentifier != null)
            {
                var userId = await _userDataService.GetUserIdByIdentifier(userRecord.UserIdentifier);
                // UserId is assigned even when the lookup returns null, which clears any earlier
                // value so the import creates a new user.
                userRecord.UserId = userId;

                if (userId != null)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Information",
                        Message = "A user with this identifier exists. This will update the existing user."
                    });
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Warning",
                        Message = "A user with this identifier doesn't exist. Please update or continue to create a new user"
                    });
                }
            }

            // The organisation role is matched by Reference among the roles of the organisation
            // resolved earlier.
            var rolesInOrg = await _roleDataService.GetRoles(userRecord.OrganisationId);
            var organisationRole = rolesInOrg.FirstOrDefault(x => x.Reference == userRecord.OrganisationRole);
            if (organisationRole != null)
            {
                userRecord.RoleId = organisationRole.RoleId;
            }
            else
            {
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = "The role '" + userRecord.OrganisationRole + "' does not exist in the organisation."
                });
            }

            foreach (var kvp in userRecord.GroupRoleDictionary)
            {
                string groupReference = kvp.Key;
                string roleReference = kvp.Value;

                // Group roles are matched differently from the organisation role: the role's
                // translated Name in any tenant language is compared with the sheet value, not its
                // Reference, and only among the organisation's roles. For example, a role named
                // Student in en matches GroupRole1 = Student.
                Guid? groupRoleId = rolesInOrg.FirstOrDefault(x => languages.Any(l => x.Name.ContainsKey(l.Name) && x.Name[l.Name] == roleReference))?.RoleId;
                if (groupRoleId == null)
                {
                    
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = "Role with reference " + roleReference + " doesn't exist or doesn't belong to the user's organisation."
                    });
                }

                Guid? groupId = await _groupDataService.GetGroupIdByReferenceAsync(groupReference);
                if (!groupId.HasValue)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = "Group with reference " + groupReference + " doesn't exist."
                    });
                }

                // A pair is kept only when both the group and the role resolve. Each failing side
                // adds its own error, so one bad pair can produce two messages.
                if (groupId != null && groupRoleId != null)
                {
                    userRecord.GroupRoleIdDictionary[groupId.Value] = groupRoleId;
                }
            }

            return validationResult;

        }

        /// <summary>
        /// Resolves GroupTypeName to one of the organisation's group types by exact match against
        /// any of the type's translated names. When the organisation has no group types at all, no
        /// error is added and GroupTypeId stays unset.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateGroupRecord<T>(ValidationResult<T> validationResult, GroupRecord groupRecord, List<LocalizationModel> languages)
        {
            var groupTypes = await _groupTypeDataService.GetGroupTypes(groupRecord.OrganisationId);

            if (groupTypes.Count > 0)
            {
                var groupType = groupTypes.FirstOrDefault(x => x.Name.Values.Contains(groupRecord.GroupTypeName));
                if (groupType != null)
                {
                    groupRecord.GroupTypeId = groupType.GroupTypeId;
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = "No group type with this name"
                    });
                }
            }

            return validationResult;
        }

        /// <summary>
        /// Writes one validated record through the data services and returns the stored entity. It
        /// returns null when an update target is missing or when the record is neither a user nor a
        /// group.
        /// </summary>
        private async Task<object> ImportObject<T>(T importObject, string tenantId) where T : IImportRecord
        {          
            if (importObject is UserRecord userImport)
            {
                var groups = new List<Group>();

                // Each group in the resolved map is loaded and tagged with the role chosen for it.
                // The resulting list is assigned to the user's Groups on both update and create.
                if (userImport.GroupRoleIdDictionary.Count > 0)
                {
                    foreach (var groupRole in userImport.GroupRoleIdDictionary)
                    {
                        var group = await _groupDataService.GetGroupById(groupRole.Key);
                        group.GroupRoleId = groupRole.Value;
                        groups.Add(group);
                    }
                }


                // A UserId set during validation means update. The stored user is loaded, and its
                // organisation, names, email, role, external identifier and groups are overwritten
                // from the record.
                if (userImport.UserId != null)
                {
                    var user = await _userDataService.GetUserById(userImport.UserId.Value);

                    if (user != null)
                    {
                        user.OrganisationId = userImport.OrganisationId;
                        user.FirstName = userImport.FirstName;
                        user.LastName = userImport.LastName;
                        user.Email = userImport.Email;
                        user.RoleId = userImport.RoleId;
                        user.ExternalIdentifier = userImport.ExternalIdentifier;
                        user.Groups = groups;

                        return await _userDataService.UpdateUser(userImport.UserId.Value, user, tenantId, user.OrganisationId);
                    }
                }
                else
                {
                    var user = new User
                    {
                        OrganisationId = userImport.OrganisationId,
                        FirstName = userImport.FirstName,
                        LastName = userImport.LastName,
                        Email = userImport.Email,
                        RoleId = userImport.RoleId,
                        ExternalIdentifier = userImport.ExternalIdentifier,
                        Verified = true,
                        Groups = groups
                    };

                    // New users are created with Verified set to true.
                    return await _userDataService.CreateUser(user, "", tenantId, false);
                }
            }
            else if (importObject is GroupRecord groupImport)
            {
                // Groups are always created as new groups: not archived, not integrated, with no
                // users and no role.
                var group = new Group
                {
                    OrganisationId = groupImport.OrganisationId,
                    GroupTypeId = groupImport.GroupTypeId,
                    Name = groupImport.Name,
                    Description = groupImport.Description,
                    StartDate = groupImport.StartDate,
                    EndDate = groupImport.EndDate,
                    Archived = false,
                    Integrated = false,
                    Users = new List<User>(),
                    Role = null
                };

                return await _groupDataService.CreateGroup(group, tenantId);

            }

            return null;

        }

        /// <summary>
        /// Writes the example group into row 2. It walks the properties in the same order, and with
        /// the same ignore filter, as the header loop in GenerateImportTemplate, so each value sits
        /// under its header.
        /// </summary>
        private void GenerateGroupData(IXLWorksheet worksheet, PropertyInfo[] properties, List<LocalizationModel> languages)
        {
            var col = 1;
            var row = 2;

            var exampleGroup = new GroupRecord
            {
                Name = new TranslatedProperty(),
                Description = new TranslatedProperty(),
                StartDate = DateTimeOffset.Now.AddDays(7),
                EndDate = DateTimeOffset.Now.AddDays(30),
                OrgReference = "OrgRef1",
                GroupTypeName = "group"
            };
            // Populate example data
            foreach (var language in languages)
            {
                // The example text is generated for each tenant language, so every translated
                // column in the row gets a value.
                exampleGroup.Name[language.Name] = $"Example Group ({language.Name})";
                exampleGroup.Description[language.Name] = $"This is an example group ({language.Name})";
            }

            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                {
                    var value = property.GetValue(exampleGroup);
                    // Translated values expand across one column per language, matching the header
                    // expansion.
                    if (value is TranslatedProperty translatedProperty)
                    {
                        foreach (var language in languages)
                        {
                            worksheet.Cell(row, col).Value = translatedProperty[language.Name];
                            col++;
                        }
                    }
                    else
                    {
                        // The start and end dates are 7 and 30 days after generation time. They
                        // are written as yyyy-MM-dd so the import's DateTimeOffset.TryParse reads
                        // them back.
                        if (value is DateTimeOffset date)
                        {
                            worksheet.Cell(row, col).Value = date.ToString("yyyy-MM-dd");
                            col++;
                        }
                        else
                        {
                            // Convert.ToString turns a null value into an empty string, so unset
                            // properties still occupy their column.
                            worksheet.Cell(row, col).Value = Convert.ToString(value);
                            col++;
                        }
                            
                    }
                }
            }

        }

        /// <summary>
        /// Writes the example user into row 2 in header order. It then appends one
        /// GroupReference1/GroupRole1 pair in the next free columns, writing both the header and
        /// the example value.
        /// </summary>
        private void GenerateUserData(IXLWorksheet worksheet, PropertyInfo[] properties, List<LocalizationModel> languages)
        {
            var col = 1;
            var row = 2;

            var exampleUser = new UserRecord
            {
                UserIdentifier = "JohnDoe123",
                FirstName = new TranslatedProperty(),
                LastName = new TranslatedProperty(),
                Email = "john.doe@example.com",
                OrgReference = "OrgRef1",
                OrganisationRole = "Student",
                ExternalIdentifier = "ExtId123",
            };

            // Populate example data
            foreach (var language in languages)
            {
                exampleUser.FirstName[language.Name] = $"John ({language.Name})";
                exampleUser.LastName[language.Name] = $"Doe ({language.Name})";
            }

            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                {
                    var value = property.GetValue(exampleUser);

                    if (value is TranslatedProperty translatedProperty)
                    {
                        foreach (var language in languages)
                        {
                            worksheet.Cell(row, col).Value = translatedProperty[language.Name];
                            col++;
                        }
                    }
                    else
                    {
                        // Non-translated values, including a null UserIdentifier or any unset
                        // property, go through Convert.ToString, so each still takes exactly one
                        // column.
                        worksheet.Cell(row, col).Value = Convert.ToString(value);
                        col++;
                    }
                }
            }

            // Handle GroupReference and GroupRole explicitly with an index
            worksheet.Cell(1, col).Value = "GroupReference1";
            // The pair starts in the first column after the properties, e.g. columns 9 and 10
            // after eight property columns, which keeps it last as GetExpectedHeaders requires.
            worksheet.Cell(2, col).Value = "GroupRef1";
            col++;
            worksheet.Cell(1, col).Value = "GroupRole1";
            worksheet.Cell(2, col).Value = "Student";


        }

    }
}
