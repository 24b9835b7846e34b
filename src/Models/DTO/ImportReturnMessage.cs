/*
 * One outcome line of an import; the tests expect MessageType Success or Error.
 */
namespace Administration.Data.Models.DTO
{
    public class ImportReturnMessage
    {
        public string MessageType { get; set; }
        public string Message { get; set; }
    }
}
