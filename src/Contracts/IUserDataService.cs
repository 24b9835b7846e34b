/*
 * Reads and writes users together with their group memberships; update and create return the user
 * read back, and bulk export gives one flattened record per user.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IUserDataService
    {
        Task<User> GetUserByEmail(string email);
        Task<Guid?> GetUserIdByIdentifier(string userIdentifier);
        Task<User> GetUserById(Guid userId);
        Task<User> UpdateUser(Guid userId, User user, string tenantId, Guid organisationId);
        Task<User> CreateUser(User user, string password, string tenantId, bool sendInvitation);
        Task<List<UserRecord>> GetUsersForBulkExport();
    }
}
