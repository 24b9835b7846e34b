// Stand-in for ExcelDataReader's DataSet add-on, which the package feed does not serve: only the
// members this program calls. AsDataSet reads every sheet through the served reader into a
// DataTable, taking the first row as the column names when UseHeaderRow is set.
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataSetExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration)
        {
            var dataSet = new DataSet();
            do
            {
                var useHeaderRow = configuration.ConfigureDataTable?.Invoke(reader).UseHeaderRow ?? false;
                var table = dataSet.Tables.Add(reader.Name);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add($"Column{i}", typeof(object));
                }

                var firstRow = true;
                while (reader.Read())
                {
                    var values = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) ?? DBNull.Value).ToArray();
                    if (firstRow && useHeaderRow)
                    {
                        for (var i = 0; i < values.Length; i++)
                        {
                            if (values[i] != DBNull.Value)
                            {
                                table.Columns[i].ColumnName = values[i].ToString();
                            }
                        }
                    }
                    else
                    {
                        table.Rows.Add(values);
                    }
                    firstRow = false;
                }
            } while (reader.NextResult());

            return dataSet;
        }
    }
}
