/*
 * One validation finding; only MessageType Error makes a row invalid.
 */
namespace Administration.Data.Models.DTO
{
    public class ValidationMessage
    {
        public string MessageType { get; set; }
        public string Message { get; set; }
    }
}
