using Administration.Data.Contracts;

namespace Administration.Data.Services
{
    /// <summary>
    /// Gives the connection string named "Administration" in the program's settings.
    /// </summary>
    public class ConnectionProvider : IConnectionProvider
    {
        private readonly IConfiguration _configuration;

        public ConnectionProvider(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetConnectionString()
        {
            return _configuration.GetConnectionString("Administration");
        }
    }
}
