/*
 * Lists the roles that belong to one organisation.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IRoleDataService
    {
        Task<List<Role>> GetRoles(Guid organisationId);
    }
}
