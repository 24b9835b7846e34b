/*
 * Drives the spreadsheet jobs for any import record type: validate uploaded rows, import validated
 * records, export stored records and build a blank template, the last two returned as file bytes.
 */
using Administration.Data.Models.DTO;

namespace Administration.Data.Contracts
{
    public interface IImportExportService
    {
        Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId) where T : IImportRecord, new();
        Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId) where T : IImportRecord;
        Task<byte[]> ExportRecords<T>(Guid tenantId) where T : IImportRecord, new();
        Task<byte[]> GenerateImportTemplate<T>(string tenantId) where T : IImportRecord, new();
    }
}
