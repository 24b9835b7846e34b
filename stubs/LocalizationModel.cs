// Stand-in for LocalizationModel of the tenant-core models package, which is the maker's own and
// not used here: only the members this program reads, a tenant language's name and whether it
// is the tenant's default.
namespace Synemex.Tenant.Core.Models
{
    public class LocalizationModel
    {
        public string Name { get; set; }
        public bool Default { get; set; }
    }
}
