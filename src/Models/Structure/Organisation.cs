/*
 * An organisation of a tenant, found by its Reference in imports.
 */
namespace Administration.Data.Models.Structure
{
    public class Organisation
    {
        public Guid OrganisationId { get; set; }
        public Guid TenantId { get; set; }
        public string Reference { get; set; }
    }
}
