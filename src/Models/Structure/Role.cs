/*
 * A role of one organisation, matched by Reference and named per language.
 */
using Administration.Data.Utility;

namespace Administration.Data.Models.Structure
{
    public class Role
    {
        public Guid RoleId { get; set; }
        public Guid OrganisationId { get; set; }
        public string Reference { get; set; }
        public TranslatedProperty Name { get; set; }
    }
}
