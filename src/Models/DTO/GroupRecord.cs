/*
 * One group row of an import or export sheet, with the organisation given by reference and the
 * group type by name; the two ExcelIgnore ids hold what those resolve to and have no sheet column.
 */
using Administration.Data.Utility;

namespace Administration.Data.Models.DTO
{
    public class GroupRecord : IImportRecord
    {
        public TranslatedProperty Name { get; set; }
        public TranslatedProperty Description { get; set; }
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public string OrgReference { get; set; }
        public string GroupTypeName { get; set; }

        [ExcelIgnore]
        public Guid OrganisationId { get; set; }
        [ExcelIgnore]
        public Guid GroupTypeId { get; set; }

        public string GetOrganisationReference() => OrgReference;
    }
}
