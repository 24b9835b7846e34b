/*
 * Gives the languages configured for one tenant.
 */
using Synemex.Tenant.Core.Models;

namespace Administration.Data.Contracts
{
    public interface ITenantDataService
    {
        Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId);
    }
}
