/*
 * Collects what an import stored, with one message per outcome.
 */
namespace Administration.Data.Models.DTO
{
    public class ImportReturnResult
    {
        public List<object> ImportedObjects { get; set; } = new();
        public List<ImportReturnMessage> Messages { get; set; } = new();
    }
}
