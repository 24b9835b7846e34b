/*
 * Supplies the database connection string the DbContext is configured with.
 */
namespace Administration.Data.Contracts
{
    public interface IConnectionProvider
    {
        string GetConnectionString();
    }
}
