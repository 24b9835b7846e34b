/*
 * A stored group. Its last three properties are not mapped to columns: Users and Role stay in
 * memory only. GroupRoleId carries one user's role in the group; it is set when that user is read
 * and used when that user's memberships are saved.
 */
using Administration.Data.Utility;

namespace Administration.Data.Models.Structure
{
    public class Group
    {
        public Guid GroupId { get; set; }
        public string Reference { get; set; }
        public Guid OrganisationId { get; set; }
        public Organisation Organisation { get; set; }
        public Guid GroupTypeId { get; set; }
        public GroupType GroupType { get; set; }
        public TranslatedProperty Name { get; set; }
        public TranslatedProperty Description { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public bool Archived { get; set; }
        public bool Integrated { get; set; }
        public List<User> Users { get; set; }
        public Role Role { get; set; }
        public Guid? GroupRoleId { get; set; }
    }
}
