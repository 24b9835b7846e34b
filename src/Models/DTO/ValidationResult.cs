/*
 * Pairs a record read from a sheet with its findings; warnings leave it valid, and any Error makes
 * it invalid.
 */
namespace Administration.Data.Models.DTO
{
    public class ValidationResult<T>
    {
        public T ImportObject { get; set; }
        public List<ValidationMessage> Messages { get; set; }
        public bool IsValid => !Messages.Any(m => m.MessageType == "Error");
    }
}
