/*
 * Lists the roles of one organisation through the request's DbContext, tracked, giving an empty
 * list when the organisation has none; roles of other organisations never appear.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    public class RoleDataService : IRoleDataService
    {
        private readonly EFCoreODataProvider _dbContext;

        public RoleDataService(EFCoreODataProvider dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<List<Role>> GetRoles(Guid organisationId)
        {
            return await _dbContext.Roles.Where(r => r.OrganisationId == organisationId).ToListAsync();
        }
    }
}
