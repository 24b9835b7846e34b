/*
 * A stored user; RoleId is the organisation role, while Groups is not mapped and carries the
 * memberships, each group with its GroupRoleId.
 */
using Administration.Data.Utility;

namespace Administration.Data.Models.Structure
{
    public class User
    {
        public Guid UserId { get; set; }
        public string UserIdentifier { get; set; }
        public Guid OrganisationId { get; set; }
        public TranslatedProperty FirstName { get; set; }
        public TranslatedProperty LastName { get; set; }
        public string Email { get; set; }
        public Guid RoleId { get; set; }
        public string ExternalIdentifier { get; set; }
        public bool Verified { get; set; }
        public List<Group> Groups { get; set; }
    }
}
