/*
 * One user row of the import and export sheets. In the template each TranslatedProperty spreads
 * over one column per tenant language, such as FirstName(en) and FirstName(nl). The group pairs
 * follow as GroupReference1, GroupRole1 and so on. Properties marked ExcelIgnore have no column
 * and carry the ids resolved during validation.
 */
using Administration.Data.Utility;
using System.ComponentModel.DataAnnotations;

namespace Administration.Data.Models.DTO
{
    public class UserRecord : IImportRecord
    {
        public string UserIdentifier { get; set; }
        public TranslatedProperty FirstName { get; set; }
        public TranslatedProperty LastName { get; set; }
        [Required, EmailAddress]
        public string Email { get; set; }
        public string OrgReference { get; set; }
        public string OrganisationRole { get; set; }
        public string ExternalIdentifier { get; set; }

        [ExcelIgnore]
        public Guid? UserId { get; set; }
        [ExcelIgnore]
        public Guid OrganisationId { get; set; }
        [ExcelIgnore]
        public Guid RoleId { get; set; }
        [ExcelIgnore]
        public Dictionary<string, string> GroupRoleDictionary { get; set; } = new();
        [ExcelIgnore]
        public Dictionary<Guid, Guid?> GroupRoleIdDictionary { get; set; } = new();

        public string GetOrganisationReference() => OrgReference;
    }
}
