/*
 * Lets the import jobs read any record's organisation reference without knowing its type.
 */
namespace Administration.Data.Models.DTO
{
    public interface IImportRecord
    {
        string GetOrganisationReference();
    }
}
