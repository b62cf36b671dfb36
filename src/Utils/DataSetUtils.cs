/*
 * Helpers for ADO.NET data: moving rows between tables, finding rows by a field's text, detecting
 * pending changes, copying an object's public properties into a row, and reading or writing cells
 * with null and DBNull handled. Most methods return null, false or -1, or do nothing, when given a
 * null container instead of throwing. FillMetaDataRowFromObject and FillDataRowFromObject work as
 * a pair. The first builds one column per public property of a type, and the second fills a row of
 * such a table from an instance. SetDataRowValue writes only when AreEqual finds a real change, so
 * unchanged rows keep their row state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Daldevel.Utils
{
    public static class DataSetUtils
    {
        public static void AddOrImportRow(DataTable destinationDataTable, DataRow dataRow)
        {
            if (dataRow == null || destinationDataTable == null)
            {
                return;
            }

            // Rows.Add(DataRow) accepts only a row created for this table, so rows from other
            // tables are copied by value. The values are matched by position: a source row (Id,
            // Name) put into a table (Name, Id) places Id in Name.
            if (dataRow.Table == destinationDataTable)
            {
                //the column order is the same
                destinationDataTable.Rows.Add(dataRow);
            }
            else
            {
                //for simplicity, the column order is considered the same
                destinationDataTable.Rows.Add(dataRow.ItemArray);
            }
        }

        public static void ClearDataTableValues(DataSet dataSet, string tableName)
        {
            if (dataSet == null)
            {
                return;
            }

            // Tables.Contains guards the lookups, so an unknown table name is ignored.
            if (dataSet.Tables.Contains(tableName))
            {
                // Rows.Clear removes the rows outright rather than marking them Deleted, so they
                // no longer appear among the rows GetChangedRows returns.
                dataSet.Tables[tableName].Rows.Clear();
                dataSet.Tables[tableName].AcceptChanges();
            }
        }

        /// <summary>
        /// A DataSet yields null here; the overload that takes a table name handles that case.
        /// </summary>
        public static DataView DataSourceToDataView(object dataSource)
        {
            DataView dataView = dataSource as DataView;

            if (dataView != null)
            {
                return dataView;
            }

            DataTable dataTable = dataSource as DataTable;

            if (dataTable != null)
            {
                return dataTable.DefaultView;
            }

            return null;
        }

        public static DataView DataSourceToDataView(object dataSource, string tableName)
        {
            DataView dataView = dataSource as DataView;

            if (dataView != null)
            {
                return dataView;
            }

            DataTable dataTable = dataSource as DataTable;

            if (dataTable != null)
            {
                return dataTable.DefaultView;
            }

            DataSet dataSet = dataSource as DataSet;

            if (dataSet != null)
            {
                // The string indexer returns null for an unknown table name, which becomes a null
                // view.
                DataTable dt = dataSet.Tables[tableName];

                if (dt == null)
                {
                    return null;
                }

                return dt.DefaultView;
            }

            return null;
        }

        public static bool DataTableHasChanges(DataSet dataSet, string tableName)
        {
            if (dataSet == null)
            {
                return false;
            }

            if (!dataSet.Tables.Contains(tableName))
            {
                return false;
            }

            DataTable currentDataTable = dataSet.Tables[tableName];

            // Three unfiltered Select calls collect rows by state. Any modified, added or deleted
            // row makes the result true, while Unchanged rows do not.
            DataRow[] modifiedRows = currentDataTable.Select(null, null, DataViewRowState.ModifiedCurrent);
            DataRow[] newRows = currentDataTable.Select(null, null, DataViewRowState.Added);
            DataRow[] deletedRows = currentDataTable.Select(null, null, DataViewRowState.Deleted);

            if (modifiedRows.Length > 0 || newRows.Length > 0 || deletedRows.Length > 0)
            {
                return true;
            }

            return false;
        }

        public static void FillDataRowFromObject(Type type, DataRow dataRow, object obj)
        {
            if (dataRow == null || obj == null || type == null)
            {
                return;
            }

            // GetProperties returns public properties only. Properties with no column of the same
            // name are skipped, so the object may carry extra members.
            PropertyInfo[] propertyInfos = type.GetProperties();
            DataTable dataTable = dataRow.Table;

            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                DataColumn dataColumn = dataTable.Columns[propertyInfo.Name];

                if (dataColumn == null)
                {
                    continue;
                }

                object value = propertyInfo.GetValue(obj, null);

                // For example, a null string property becomes DBNull, while a Guid or enum value
                // falls through to ToString and is stored as its text.
                if (value == null)
                {
                    dataRow[propertyInfo.Name] = DBNull.Value;
                }
                else if (propertyInfo.PropertyType == typeof(DateTime))
                {
                    //Do not store a DateTime.MinValue since it is not supported in SQL. Convert it to DBNull.
                    if ((DateTime)value == DateTime.MinValue)
                    {
                        dataRow[propertyInfo.Name] = DBNull.Value;
                    }
                    else
                    {
                        dataRow[propertyInfo.Name] = value;
                    }
                }
                else if (propertyInfo.PropertyType == typeof(string) ||
                    propertyInfo.PropertyType == typeof(int) ||
                    propertyInfo.PropertyType == typeof(double) ||
                    propertyInfo.PropertyType == typeof(bool))
                {
                    // These types are stored as they are, matching the column types
                    // FillMetaDataRowFromObject creates for them.
                    dataRow[propertyInfo.Name] = value;
                }
                else
                {
                    // Any other type is stored as text, matching the string column created for
                    // such properties.
                    dataRow[propertyInfo.Name] = value.ToString();
                }
            }
        }

        public static DataTable FillMetaDataRowFromObject(Type type, DataTable dataTable)
        {
            if (type == null || dataTable == null)
            {
                return null;
            }

            PropertyInfo[] propertyInfos = type.GetProperties();

            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                // Column names are the property names, which FillDataRowFromObject later uses to
                // find its columns. Calling this twice on one table throws, because Columns.Add
                // rejects a duplicate name.
                DataColumn dataColumn = new DataColumn(propertyInfo.Name);

                if (propertyInfo.PropertyType == typeof(string))
                {
                    dataColumn.DataType = typeof(string);
                }
                else if (propertyInfo.PropertyType == typeof(int))
                {
                    dataColumn.DataType = typeof(int);
                }
                else if (propertyInfo.PropertyType == typeof(bool))
                {
                    dataColumn.DataType = typeof(bool);
                }
                else if (propertyInfo.PropertyType == typeof(double))
                {
                    dataColumn.DataType = typeof(double);
                }
                else if (propertyInfo.PropertyType == typeof(DateTime))
                {
                    dataColumn.DataType = typeof(DateTime);
                }
                else
                {
                    // Types other than string, int, bool, double and DateTime fall back to string.
                    dataColumn.DataType = typeof(string);
                }

                dataTable.Columns.Add(dataColumn);
            }

            return dataTable;
        }

        public static DataRow FindDataRow(DataTable dataTable, string searchFieldName, string searchValue)
        {
            if (dataTable == null)
            {
                return null;
            }

            if (dataTable.Rows.Count > 0)
            {
                DataColumn dataColum = dataTable.Columns[searchFieldName];

                // A single-column primary key on the searched field lets Rows.Find look the key up
                // instead of scanning every row.
                if (dataTable.PrimaryKey != null &&
                    dataTable.PrimaryKey.Length == 1 &&
                    dataTable.PrimaryKey[0].ColumnName == searchFieldName)
                {
                    return dataTable.Rows.Find(searchValue);
                }

                // Otherwise the rows are scanned in order and compared by text, so the first match
                // wins. An int 5 matches "5", and DBNull matches an empty string.
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    if (dataRow[dataColum].ToString() == searchValue)
                    {
                        return dataRow;
                    }
                }
            }

            return null;
        }

        public static DataRow FindDataRow(DataView dataView, string searchFieldName, string searchValue)
        {
            if (dataView == null)
            {
                return null;
            }

            if (dataView.Count > 0)
            {
                // The loop follows the view's sort and filter, so the first match is by view
                // position, not table position.
                foreach (DataRowView rowView in dataView)
                {
                    if (rowView[searchFieldName].ToString() == searchValue)
                    {
                        return rowView.Row;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Rows are compared by reference, so a different row with equal values is not found. The
        /// result is an index into the view's current order.
        /// </summary>
        public static int FindIndexOfDataRowInDataView(DataView dataView, DataRow dataRow)
        {
            if (dataView == null || dataRow == null)
            {
                return -1;
            }

            for (int i = 0; i < dataView.Count; i++)
            {
                if (dataView[i].Row == dataRow)
                {
                    return i;
                }
            }

            return -1;
        }

        public static DataRow[] GetChangedRows(DataSet dataSet, string tableName)
        {
            if (dataSet == null)
            {
                return null;
            }

            List<DataRow> output = new List<DataRow>();
            DataTable currentDataTable = dataSet.Tables[tableName];
            // The result groups rows by state: modified first, then added, then deleted, each
            // group in the order Select returns.
            output.AddRange(currentDataTable.Select(null, null, DataViewRowState.ModifiedCurrent));
            output.AddRange(currentDataTable.Select(null, null, DataViewRowState.Added));
            output.AddRange(currentDataTable.Select(null, null, DataViewRowState.Deleted));
            return output.ToArray();
        }

        public static DataRow[] GetRows(DataSet dataSet, string tableName, DataViewRowState dataViewRowState)
        {
            // A null or empty table name gives null before any table lookup.
            if (dataSet == null || string.IsNullOrEmpty(tableName))
            {
                return null;
            }

            DataTable currentDataTable = dataSet.Tables[tableName];
            return currentDataTable.Select(null, null, dataViewRowState);
        }

        public static bool IsNullOrDBNull(object obj)
        {
            if (obj == DBNull.Value || obj == null)
            {
                return true;
            }

            return false;
        }

        public static bool IsNullOrDBNullOrEmpty(object obj)
        {
            // ToString catches values whose text is empty, such as an empty string, while a number
            // such as 0 does not count as empty.
            if (obj == DBNull.Value || obj == null || string.IsNullOrEmpty(obj.ToString()))
            {
                return true;
            }

            return false;
        }

        public static string ReadValueAsString(DataRow dataRow, string fieldName)
        {
            return ReadValueAsString(dataRow, fieldName, false);
        }

        public static string ReadValueAsString(DataRow dataRow, string fieldName, bool returnNullOnEmptyString)
        {
            // Checking Columns.Contains first means an unknown field name is read as a missing
            // value rather than throwing.
            if (dataRow != null &&
                dataRow.Table.Columns.Contains(fieldName) &&
                dataRow[fieldName] != null &&
                dataRow[fieldName] != DBNull.Value)
            {
                object val = dataRow[fieldName];

                // With returnNullOnEmptyString, an empty stored string and a missing value both
                // give null; without it, both give an empty string.
                if (returnNullOnEmptyString && string.IsNullOrEmpty(val.ToString()))
                {
                    return null;
                }

                return val.ToString();
            }
            else
            {
                if (returnNullOnEmptyString)
                {
                    return null;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public static void SetDataRowValue(DataRow dataRow, string columnName, object value)
        {
            if (dataRow == null)
            {
                return;
            }

            if (value == null)
            {
                value = DBNull.Value;
            }

            // Assigning even an identical value would mark an Unchanged row as Modified, so equal
            // values are skipped.
            if (!AreEqual(dataRow[columnName], value))
            {
                dataRow[columnName] = value;
            }
        }
        private static bool AreEqual(object param1, object param2)
        {
            // Null and DBNull count as the same empty value, so null against DBNull is equal, but
            // DBNull against 0 is not.
            if (param1 == null || param2 == null || param1 == DBNull.Value || param2 == DBNull.Value)
            {
                return (IsNullOrDBNull(param1) == IsNullOrDBNull(param2));
            }

            // Mixed numeric types are compared by converted value. For example, decimal 1.5m and
            // double 1.5 compare equal, where Equals on the boxed values would return false.
            if (param1 is decimal || param2 is decimal)
            {
                decimal dec1 = ToDecimal(param1);
                decimal dec2 = ToDecimal(param2);

                return dec1 == dec2;
            }
            else if (param1 is double || param2 is double)
            {
                double dbl1 = ToDouble(param1);
                double dbl2 = ToDouble(param2);

                return dbl1 == dbl2;
            }

            return param1.Equals(param2);
        }

        /// <summary>
        /// Null and DBNull never arrive here from AreEqual, which handles them first.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (IsNullOrDBNull(value))
            {
                return 0.00m;
            }

            return Convert.ToDecimal(value);
        }

        private static double ToDouble(object value)
        {
            // An empty string converts to 0 here, so "" compares equal to 0.0 in AreEqual.
            if (IsNullOrDBNullOrEmpty(value))
            {
                return 0.00;
            }

            return Convert.ToDouble(value);
        }
    }
}
