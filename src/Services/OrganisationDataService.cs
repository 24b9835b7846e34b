/*
 * Resolves an organisation reference to its id in one query; the cast to Guid? makes a reference
 * with no match return null, not an empty Guid, and when several organisations share the reference
 * one of them is returned.
 */
using Administration.Data.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    public class OrganisationDataService : IOrganisationDataService
    {
        private readonly EFCoreODataProvider _dbContext;

        public OrganisationDataService(EFCoreODataProvider dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<Guid?> GetOrganisationIdByReferenceAsync(string reference)
        {
            return await _dbContext.Organisations.Where(o => o.Reference == reference).Select(o => (Guid?)o.OrganisationId).FirstOrDefaultAsync();
        }
    }
}
