/*
 * Lists an organisation's group types through the request's DbContext; an organisation with none
 * gives an empty list, not null, and the types returned are tracked by that context.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    public class GroupTypeDataService : IGroupTypeDataService
    {
        private readonly EFCoreODataProvider _dbContext;

        public GroupTypeDataService(EFCoreODataProvider dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<List<GroupType>> GetGroupTypes(Guid organisationId)
        {
            return await _dbContext.GroupTypes.Where(t => t.OrganisationId == organisationId).ToListAsync();
        }
    }
}
