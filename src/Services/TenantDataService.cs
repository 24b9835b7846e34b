/*
 * Gives a tenant's languages ordered by the shadow Id set up in the DbContext, so the seeded
 * tenant gets en, then nl. The filter and the ordering reach shadow properties through
 * EF.Property, since LocalizationModel has no such members.
 */
using Administration.Data.Contracts;
using Microsoft.EntityFrameworkCore;
using Synemex.Tenant.Core.Models;

namespace Administration.Data.Services
{
    public class TenantDataService : ITenantDataService
    {
        private readonly EFCoreODataProvider _dbContext;

        public TenantDataService(EFCoreODataProvider dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId)
        {
            return await _dbContext.TenantLanguages
                .Where(l => EF.Property<Guid>(l, "TenantId") == tenantId)
                .OrderBy(l => EF.Property<int>(l, "Id"))
                .ToListAsync();
        }
    }
}
