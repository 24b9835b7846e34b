/*
 * A kind of group, named per language and owned by one organisation.
 */
using Administration.Data.Utility;

namespace Administration.Data.Models.Structure
{
    public class GroupType
    {
        public Guid GroupTypeId { get; set; }
        public Guid OrganisationId { get; set; }
        public TranslatedProperty Name { get; set; }
    }
}
