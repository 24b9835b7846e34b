namespace Administration.Data.Utility
{
    /// <summary>
    /// Marks a record property that has no column in the import and export sheets.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ExcelIgnoreAttribute : Attribute
    {
    }
}
