/*
 * Reads and creates groups through the request's DbContext. Single groups come back untracked and
 * fresh, so a user read can set a per-user role on its own copy. The tenant listing loads
 * organisation and group type for export.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    public class GroupDataService : IGroupDataService
    {
        private readonly EFCoreODataProvider _dbContext;

        public GroupDataService(EFCoreODataProvider dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<Guid?> GetGroupIdByReferenceAsync(string reference)
        {
            // The cast to Guid? makes a missing reference give null instead of an empty Guid.
            return await _dbContext.Groups.Where(g => g.Reference == reference).Select(g => (Guid?)g.GroupId).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Each call gives a group of its own, untracked, so that the role set on it for one user
        /// does not show on another's.
        /// </summary>
        public async Task<Group> GetGroupById(Guid groupId)
        {
            return await _dbContext.Groups.AsNoTracking().FirstOrDefaultAsync(g => g.GroupId == groupId);
        }

        public async Task<Group> CreateGroup(Group group, string tenantId)
        {
            // Any incoming id is replaced, so each call inserts a new row.
            group.GroupId = Guid.NewGuid();
            _dbContext.Groups.Add(group);
            await _dbContext.SaveChangesAsync();
            // Returns a fresh untracked read instead of the tracked instance just added.
            return await GetGroupById(group.GroupId);
        }

        public async Task<List<Group>> GetGroupsByTenantId(Guid tenantId)
        {
            // Includes organisation and group type so callers can read the reference and the name;
            // the tenant is matched through the group's organisation.
            return await _dbContext.Groups
                .Include(g => g.Organisation)
                .Include(g => g.GroupType)
                .Where(g => g.Organisation.TenantId == tenantId)
                .ToListAsync();
        }
    }
}
