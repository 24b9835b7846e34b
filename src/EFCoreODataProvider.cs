using Microsoft.EntityFrameworkCore;

namespace Administration.Data
{
    public class EFCoreODataProvider : DbContext
    {
        public EFCoreODataProvider(DbContextOptions<EFCoreODataProvider> options) : base(options)
        {
        }
    }
}
