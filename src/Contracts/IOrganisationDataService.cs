/*
 * Resolves an organisation reference to its id, or null when none matches.
 */
namespace Administration.Data.Contracts
{
    public interface IOrganisationDataService
    {
        Task<Guid?> GetOrganisationIdByReferenceAsync(string reference);
    }
}
