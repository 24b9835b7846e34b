/*
 * Reads and writes users and their group memberships through the request's DbContext. On read, a
 * user's Groups list is built from Membership rows, each group carrying the user's role there as
 * GroupRoleId. On save, that list is turned back into Membership rows. Create and update both end
 * in SaveWithMemberships, so every write returns the user as read back.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    public class UserDataService : IUserDataService
    {
        private readonly EFCoreODataProvider _dbContext;

        public UserDataService(EFCoreODataProvider dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<User> GetUserByEmail(string email)
        {
            // The match is done by the database; the user returned is tracked, and null comes back
            // when no email matches.
            return await _dbContext.Users.FirstOrDefaultAsync(u => u.Email == email);
        }

        public async Task<Guid?> GetUserIdByIdentifier(string userIdentifier)
        {
            // The nullable projection makes an unknown identifier give null instead of an empty
            // Guid.
            return await _dbContext.Users.Where(u => u.UserIdentifier == userIdentifier).Select(u => (Guid?)u.UserId).FirstOrDefaultAsync();
        }

        /// <summary>
        /// The user comes with its groups, each carrying the user's role in it as GroupRoleId.
        /// </summary>
        public async Task<User> GetUserById(Guid userId)
        {
            // The user is tracked; when it is null, the membership query is skipped and null is
            // returned.
            var user = await _dbContext.Users.FindAsync(userId);
            if (user != null)
            {
                // Groups are loaded untracked, so the GroupRoleId set on them below stays on these
                // copies and no other reader of the same group sees it; a user with no memberships
                // gets an empty list.
                var memberships = await _dbContext.Memberships.AsNoTracking()
                    .Where(m => m.UserId == userId)
                    .Join(_dbContext.Groups, m => m.GroupId, g => g.GroupId, (m, g) => new { Group = g, m.RoleId })
                    .ToListAsync();
                user.Groups = memberships.Select(m => { m.Group.GroupRoleId = m.RoleId; return m.Group; }).ToList();
            }
            return user;
        }

        public async Task<User> UpdateUser(Guid userId, User user, string tenantId, Guid organisationId)
        {
            // When no user has this id, storedUser is null and Entry throws; the tests expect the
            // import job to report such a record as one error.
            var storedUser = await _dbContext.Users.FindAsync(userId);
            _dbContext.Entry(storedUser).CurrentValues.SetValues(user);
            // Existing memberships are removed and those from user.Groups added in the same
            // SaveChanges, so an update replaces the memberships; user.Groups must not be null.
            _dbContext.Memberships.RemoveRange(await _dbContext.Memberships.Where(m => m.UserId == userId).ToListAsync());
            return await SaveWithMemberships(userId, user.Groups);
        }

        public async Task<User> CreateUser(User user, string password, string tenantId, bool sendInvitation)
        {
            // A new id is always assigned, whatever the caller set.
            user.UserId = Guid.NewGuid();
            _dbContext.Users.Add(user);
            return await SaveWithMemberships(user.UserId, user.Groups);
        }

        public async Task<List<UserRecord>> GetUsersForBulkExport()
        {
            // Inner joins leave out any user whose organisation or role row is missing; the
            // ignored ids and the group dictionaries keep their defaults.
            return await (from user in _dbContext.Users
                          join organisation in _dbContext.Organisations on user.OrganisationId equals organisation.OrganisationId
                          join role in _dbContext.Roles on user.RoleId equals role.RoleId
                          select new UserRecord
                          {
                              UserIdentifier = user.UserIdentifier,
                              FirstName = user.FirstName,
                              LastName = user.LastName,
                              Email = user.Email,
                              OrgReference = organisation.Reference,
                              OrganisationRole = role.Reference,
                              ExternalIdentifier = user.ExternalIdentifier
                          }).ToListAsync();
        }

        /// <summary>
        /// Stores one membership per group, with that group's GroupRoleId, then reads the user back.
        /// </summary>
        private async Task<User> SaveWithMemberships(Guid userId, List<Group> groups)
        {
            // Each group gives one membership with its GroupRoleId, where null means no role in
            // that group; the same group listed twice clashes on the composite key.
            _dbContext.Memberships.AddRange(groups.Select(g => new Membership { UserId = userId, GroupId = g.GroupId, RoleId = g.GroupRoleId }));
            await _dbContext.SaveChangesAsync();
            return await GetUserById(userId);
        }
    }
}
