namespace Administration.Data.Models.Structure
{
    /// <summary>
    /// A user's membership of a group, with the role the user has in that group.
    /// </summary>
    public class Membership
    {
        public Guid UserId { get; set; }
        public Guid GroupId { get; set; }
        public Guid? RoleId { get; set; }
    }
}
