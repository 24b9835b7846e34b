/*
 * Looks up, creates and lists groups; a lookup by reference gives null when no group has that
 * reference.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IGroupDataService
    {
        Task<Guid?> GetGroupIdByReferenceAsync(string reference);
        Task<Group> GetGroupById(Guid groupId);
        Task<Group> CreateGroup(Group group, string tenantId);
        Task<List<Group>> GetGroupsByTenantId(Guid tenantId);
    }
}
