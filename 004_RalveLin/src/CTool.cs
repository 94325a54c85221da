/*
 * Collects static helpers for a configuration tool that reads, checks and shows typed values. The
 * helpers build folder and version strings from the executing assembly, find rows in DataTables by
 * case-insensitive text, and convert DBNull-tolerant database values. Decimal text is parsed with
 * either '.' or ',' as the separator. Values move between hex, decimal, scaled and raw 32-bit
 * register text, chosen by a data-type name or an ODDataType. Range checks read a DataRow's
 * DataType, lowlimit and highlimit columns and report out-of-range input through TooLowException
 * or TooHighException. The rest formats trace times and fits numbers into a nine-character
 * display; the only shared state is the static fields.
 */
using System;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Text;
using System.Globalization;

namespace RalveLin
{
    /// <summary>
    /// All members are static and the class holds no per-instance state, so every helper can be
    /// called directly as CTool.Member without creating an object.
    /// </summary>
    public class CTool
    {
        /// <summary>
        /// This is a writable static field, not a constant, and both folder getters use it twice,
        /// once as the parent folder and once in the leaf folder name. Assigning it at runtime
        /// changes every path built after the assignment.
        /// </summary>
        public static string MOBILEEngineerName = "MOBILE Engineer";
        /// <summary>
        /// GetTimeFormatForTrace puts this between minutes and seconds.
        /// GetTimeMsFromTimeFormatForTrace finds it again with IndexOf(":"), so changing it means
        /// changing both sides.
        /// </summary>
        public const string MINUTE_SECOND_SEPARATOR = ":";
        /// <summary>
        /// Inside the trace time format this replaces the decimal separator of the sub-millisecond
        /// part. The whole string then has only one culture decimal separator, the one between
        /// seconds and milliseconds.
        /// </summary>
        public const string SUB_MILLI_SECOND_SEPARATOR = "'";
        public static readonly int TIMESPAN_VALUE_FOR_WORKTHREAD_SLEEP = 10000;

        /// <summary>
        /// This function gets the folder where a MOBILE Engineer version can store COMMON user data
        /// </summary>
        public static string GetMOBILECommonDataFolder()
        {
            // Only Major, Minor and Build go into the folder name, so two builds that differ only
            // in Revision share one common data folder.
            System.Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), MOBILEEngineerName, String.Format("{0} {1}.{2}.{3}", MOBILEEngineerName, v.Major, v.Minor, v.Build)) + System.IO.Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// This function gets the folder where a MOBILE Engineer version can store user data
        /// </summary>
        public static string GetDocumentFolder()
        {
            // Unlike the common data folder, this path under the user's Personal folder has no
            // version in it, so every version uses the same document folder. The trailing
            // separator lets callers append file names directly.
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), MOBILEEngineerName, MOBILEEngineerName) + System.IO.Path.DirectorySeparatorChar;
        }

        public static string GetInstallFolder()
        {
            // The folder comes from the executing assembly's file location, not from the process
            // working directory. The appended separator follows the same convention as the other
            // folder getters.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + System.IO.Path.DirectorySeparatorChar;
        }

        public static String GetVersion()
        {
            System.Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return String.Format("{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Build, v.Revision);
        }

        public static bool Is64BitApplication()
        {
            // IntPtr is 8 bytes only in a 64-bit process, so this reports the bitness of the
            // running process, not of the operating system.
            return (IntPtr.Size == 8);
        }

        /// <summary>
        /// Returns the width in bits of a numeric type, with reals counted by storage size (REAL32
        /// is 32). UNICODE_STRING and any other unlisted member throw NotSupportedException without
        /// a message. GetBitsCount gives the same numbers but puts the type name in the exception.
        /// </summary>
        public static int GetLength(ODDataType odDataType)
        {
            switch (odDataType)
            {
                case (ODDataType.INT8):
                case (ODDataType.UNSIGNED8):
                    return 8;
                case (ODDataType.INT16):
                case (ODDataType.UNSIGNED16):
                    return 16;
                case (ODDataType.INT32):
                case (ODDataType.UNSIGNED32):
                case (ODDataType.REAL32):
                    return 32;
                case (ODDataType.INT64):
                case (ODDataType.UNSIGNED64):
                case (ODDataType.REAL64):
                    return 64;
                case (ODDataType.UNICODE_STRING):
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Builds names in the form "component.propertyName", for example "Motor" and "Speed" give
        /// "Motor.Speed". IsExtendedPropertyContains tests for the same "component." piece.
        /// </summary>
        public static string GetExtendedPropertyName(string component, string propertyName)
        {
            return String.Format("{0}.{1}", component, propertyName);
        }

        public static bool IsExtendedPropertyContains(string extendedPropertyName, string component)
        {
            // The test is a substring search anywhere in the name, not only at its start. So
            // "Motor." is found in both "Motor.Speed" and "SubMotor.Speed". A null
            // extendedPropertyName throws NullReferenceException.
            return extendedPropertyName.Contains(String.Format("{0}.", component));
        }

        /// <summary>
        /// Both words are upper-cased once, when the type is initialized, using the current
        /// culture. IsThreadAbortMessage upper-cases the message the same way, so the comparison
        /// ignores case.
        /// </summary>
        static string[] strThreadExceptionMessage = new string[] { "thread".ToUpper(), "szál".ToUpper() };

        public static bool IsThreadAbortMessage(string strExceptionMessage)
        {
            // The result starts false and is OR-ed with one Contains test per word. It is true if
            // any listed word appears anywhere in the message. The loop does not stop at the first
            // hit.
            bool rtn = false;
            foreach (var str in strThreadExceptionMessage)
            {
                // A null message throws NullReferenceException here because ToUpper is called on
                // it. An empty message returns false.
                rtn |= strExceptionMessage.ToUpper().Contains(str);
            }
            return rtn;
        }

        /// <summary>
        /// This procedure return the index of the row wich has <c>FieldValue</c> in the <c>FieldName</c> column.
        /// If this <c>FieldValue</c> is not found return -1
        /// </summary>
        /// <param name="tblSource">The DataTable we are go to search.</param>
        /// <param name="FieldName">The column we are search the value in.</param>
        /// <param name="FieldValue">The value we are searching for.</param>
        /// <returns>the index of the row</returns>
        public static int Locate(DataTable tblSource, string FieldName, string FieldValue)
        {
            // The search stops at the first matching row, so duplicate values give the lowest
            // index. Cells are compared as ToString() text, so a DBNull cell reads as "" and
            // matches an empty FieldValue.
            int nRet = -1;
            for (int i = 0; i < tblSource.Rows.Count; i++)
            {
                try
                {
                    // Both sides are upper-cased, which makes the match case-insensitive. The cell
                    // is compared as text, so the number 5 in an int column matches FieldValue
                    // "5".
                    if (tblSource.Rows[i][FieldName].ToString().ToUpper() == FieldValue.ToUpper())
                    {
                        nRet = i;
                        break;
                    }
                }
                catch (Exception) { /* nothing to do */ }
            }
            return nRet;
        }
        /// <summary>
        /// This procedure return the index of the row wich has <c>FieldValue1</c> in the <c>FieldName1</c> column and
        /// <c>FieldValue2</c> in the <c>FieldName2</c> column. If this <c>FieldValue1</c> or <c>FieldValue2</c> is not 
        /// found return -1.
        /// </summary>
        /// <param name="tblSource">The DataTable we are search the values in.</param>
        /// <param name="FieldName1">The first column.</param>
        /// <param name="FieldName2">The second column.</param>
        /// <param name="FieldValue1">The value in the first column we are searching for.</param>
        /// <param name="FieldValue2">The value in the second column we are searching for.</param>
        /// <returns>the index of the row</returns>
        public static int Locate(DataTable tblSource, string FieldName1, string FieldName2, string FieldValue1, string FieldValue2)
        {
            // Unlike the single-column overload, this one has no try/catch. A missing column name
            // or a null value throws to the caller. An empty table returns -1 without touching the
            // columns.
            int nRet = -1;
            for (int i = 0; i < tblSource.Rows.Count; i++)
            {
                // The non-short-circuit & evaluates both comparisons on every row, so both columns
                // are read even when the first one already differs. A row matches only when both
                // upper-cased texts are equal.
                if ((tblSource.Rows[i][FieldName1].ToString().ToUpper() == FieldValue1.ToUpper()) & (tblSource.Rows[i][FieldName2].ToString().ToUpper() == FieldValue2.ToUpper()))
                {
                    nRet = i;
                    break;
                }
            }
            return nRet;
        }
        /// <summary>
        /// This procedure return the index of the row wich has <c>FieldValue1</c> in the <c>FieldName1</c> column,
        /// <c>FieldValue2</c> in the <c>FieldName2</c> column and <c>FieldValue3</c> in the <c>FieldName3</c> column.
        /// If this <c>FieldValue1</c> or <c>FieldValue2</c> or <c>FieldValue3</c> is not found return -1.
        /// </summary>
        /// <param name="tblSource">The DataTable we are search the values in.</param>
        /// <param name="FieldName1">The first column.</param>
        /// <param name="FieldName2">The second column.</param>
        /// <param name="FieldName3">The third column.</param>
        /// <param name="FieldValue1">The value in the first column we are searching for.</param>
        /// <param name="FieldValue2">The value in the second column we are searching for.</param>
        /// <param name="FieldValue3">The value in the third column we are searching for.</param>
        /// <returns>the index of the row</returns>
        public static int Locate(DataTable tblSource, string FieldName1, string FieldName2, string FieldName3, string FieldValue1, string FieldValue2, string FieldValue3)
        {
            // Same first-match, case-insensitive text comparison as the two-column overload,
            // extended to three columns. Exceptions are not caught here.
            int nRet = -1;
            for (int i = 0; i < tblSource.Rows.Count; i++)
            {
                // All three comparisons run on each row because & does not short-circuit. A
                // missing column therefore throws on the first row, whatever the first comparison
                // gives.
                if ((tblSource.Rows[i][FieldName1].ToString().ToUpper() == FieldValue1.ToUpper()) 
                    & (tblSource.Rows[i][FieldName2].ToString().ToUpper() == FieldValue2.ToUpper())
                    & (tblSource.Rows[i][FieldName3].ToString().ToUpper() == FieldValue3.ToUpper()))
                {
                    nRet = i;
                    break;
                }
            }
            return nRet;
        }

        /// <summary>
        /// This procedure return the index of the row wich has <c>FieldValue1</c> in the <c>FieldName1</c> column,
        /// <c>FieldValue2</c> in the <c>FieldName2</c> column, <c>FieldValue3</c> in the <c>FieldName3</c> column and 
        /// <c>FieldValue4</c> in the <c>FieldName4</c> column. If this <c>FieldValue1</c> or <c>FieldValue2</c> or 
        /// <c>FieldValue3</c> or <c>FieldValue4</c> is not found return -1.
        /// </summary>
        /// <param name="tblSource">The DataTable we are search the values in.</param>
        /// <param name="FieldName1">The first column.</param>
        /// <param name="FieldName2">The second column.</param>
        /// <param name="FieldName3">The third column.</param>
        /// <param name="FieldName4">The fourth column.</param>
        /// <param name="FieldValue1">The value in the first column we are searching for.</param>
        /// <param name="FieldValue2">The value in the second column we are searching for.</param>
        /// <param name="FieldValue3">The value in the third column we are searching for.</param>
        /// <param name="FieldValue4">The value in the fourth column we are searching for.</param>
        /// <returns>the index of the row</returns>
        public static int Locate(DataTable tblSource, string FieldName1, string FieldName2, string FieldName3, string FieldName4, string FieldValue1, string FieldValue2, string FieldValue3, string FieldValue4)
        {
            // Four-column form of the same search: first matching row index or -1. Exceptions from
            // missing columns or null values reach the caller.
            int nRet = -1;
            for (int i = 0; i < tblSource.Rows.Count; i++)
            {
                if ((tblSource.Rows[i][FieldName1].ToString().ToUpper() == FieldValue1.ToUpper()) 
                    & (tblSource.Rows[i][FieldName2].ToString().ToUpper() == FieldValue2.ToUpper())
                    & (tblSource.Rows[i][FieldName3].ToString().ToUpper() == FieldValue3.ToUpper())
                    & (tblSource.Rows[i][FieldName4].ToString().ToUpper() == FieldValue4.ToUpper()))
                {
                    nRet = i;
                    break;
                }
            }
            return nRet;
        }

        public static int[] LocateAll(DataTable tblSource, string FieldName, string FieldValue)
        {
            // Collects every matching row index in ascending order instead of stopping at the
            // first. It returns an empty array, not null, when nothing matches or when every row
            // throws.
            System.Collections.Generic.List<int> rst = new System.Collections.Generic.List<int>();
            for (int i = 0; i < tblSource.Rows.Count; i++)
            {
                try
                {
                    // This uses the same case-insensitive text match as the single-column Locate.
                    // Rows whose lookup throws are skipped by the empty catch, as there.
                    if (tblSource.Rows[i][FieldName].ToString().ToUpper() == FieldValue.ToUpper())
                    {
                        rst.Add(i);
                    }
                }
                catch (Exception) { /* nothing to do */ }
            }
            return rst.ToArray();
        }

        public static int ToInt(object value)
        {
            // DBNull maps to 0 before Convert runs. A null reference also gives 0, because
            // Convert.ToInt32(null) returns 0. Strings are parsed with the current culture, and
            // doubles are rounded half to even, so 2.5 becomes 2.
            if (value == System.DBNull.Value)
            {
                return 0;
            }
            return Convert.ToInt32(value);
        }

        public static long ToInt64(object value)
        {
            // Same DBNull-to-0 rule as ToInt, widened to 64 bits. Used by the range checks, where
            // a decimal text such as "1.5" makes Convert throw FormatException.
            if (value == System.DBNull.Value)
            {
                return 0;
            }
            return Convert.ToInt64(value);
        }

        public static UInt32 ToUInt(object value)
        {
            // DBNull gives 0. Negative numbers or text such as "-1" throw OverflowException from
            // Convert instead of wrapping around.
            if (value == System.DBNull.Value)
            {
                return 0;
            }
            return Convert.ToUInt32(value);
        }

        public static UInt16 ToUInt16(object value)
        {
            if (value == System.DBNull.Value)
            {
                // DBNull gives 0. Values outside 0 to 65535 throw OverflowException from Convert.
                return 0;
            }
            return Convert.ToUInt16(value);
        }

        public static UInt64 ToUInt64(object value)
        {
            if (value == System.DBNull.Value)
            {
                // DBNull gives 0. This is the only conversion that holds UNSIGNED64 limits above
                // Int64.MaxValue, which is why CheckRange uses it for that type.
                return 0;
            }
            return Convert.ToUInt64(value);
        }

        public static Boolean ToBool(object value)
        {
            if (value == System.DBNull.Value)
            {
                // DBNull counts as false. Strings must be "True" or "False" in any letter case,
                // and numbers are true when nonzero, as Convert.ToBoolean defines.
                return false;
            }
            return Convert.ToBoolean(value);
        }

        public static string ToString(object value)
        {
            if (value == System.DBNull.Value)
            {
                // DBNull becomes an empty string, not "DBNull", so empty database cells show as
                // blank text.
                return "";
            }
            if (value is float)
            {
                // "G9" for float and "G17" for double give enough significant digits for the text
                // to parse back to the same value. For example 0.1f prints as "0.100000001", not
                // "0.1". The separator follows the current culture.
                return ((float)value).ToString("G9");
            }
            if (value is double)
            {
                return ((double)value).ToString("G17");
            }
            // Any other type, including integers and null, goes through Convert.ToString with the
            // current culture. Null becomes an empty string.
            return Convert.ToString(value);
        }

        /// <summary>
        /// Variable of type double to strin in any culture info
        /// </summary>
        public static double ToDouble(object value)
        {
            if (value is string v && string.IsNullOrEmpty(v))
            {
                return 0;
            }
            
            string NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            // DBNull and null both give 0. ToSingle differs here: it does not check for null.
            if (value == System.DBNull.Value || value == null)
            {
                return 0;
            }
            try
            {
                // Both '.' and ',' become the culture's decimal separator, so "1.5" and "1,5" both
                // parse as 1.5 in any culture. The input must not contain group separators,
                // because "1,234.5" becomes text with two decimal separators and fails to parse.
                value = value.ToString().Replace(".", NumberDecimalSeparator).Replace(",", NumberDecimalSeparator);
                return Convert.ToDouble(value);
            }
            catch (Exception ee)
            {
                // Every failure, including an overflow, is rethrown as a plain Exception. Its
                // message holds the rewritten text and the inner message, and the original
                // exception type is not kept.
                throw new Exception(String.Format("Could not convert value to double: {0}\n{1}", value, ee.Message));
            }

        }

        /// <summary>
        /// Variable of type float to strin in any culture info
        /// </summary>
        public static float ToSingle(object value)
        {
            String NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (value == System.DBNull.Value)
            {
                return 0;
            }
            // After this line value holds the rewritten string, so Convert.ToSingle always parses
            // text here, even when a float was passed in.
            value = value.ToString().Replace(".", NumberDecimalSeparator).Replace(",", NumberDecimalSeparator);
            return Convert.ToSingle(value);
        }

        /// <summary>
        /// If this function can't parse an object it gives 0 back.
        /// </summary>
        public static float TrySingle(object value)
        {
            String NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // DBNull and null return 0. Any other object is turned into text and parsed the same
            // separator-tolerant way as ToSingle.
            if (value == System.DBNull.Value || value == null)
            {
                return 0;
            }
            float sValue;

            // The bool result of TryParse is ignored. On failure TryParse sets sValue to 0, which
            // is what the method returns, so "abc" and "0" both give 0.
            float.TryParse(value.ToString().Replace(".", NumberDecimalSeparator).Replace(",", NumberDecimalSeparator), out sValue);
            return sValue;
        }

        /// <summary>
        /// If this function can't parse an object it gives 0 back.
        /// </summary>
        public static double TryDouble(object value)
        {
            // Double-precision twin of TrySingle: DBNull, null and unparseable text all give 0,
            // and it never throws for bad input.
            String NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (value == System.DBNull.Value || value == null)
            {
                return 0;
            }
            double sValue;

            // As in TrySingle, a failed parse leaves sValue at 0, and the method returns that
            // without reporting the failure.
            double.TryParse(value.ToString().Replace(".", NumberDecimalSeparator).Replace(",", NumberDecimalSeparator), out sValue);
            return sValue;
        }

        /// <summary>
        /// Parses an ISO 8601 date-time value (DDL-document layout "date-time") as UTC.
        /// </summary>
        /// <param name="value">Database value (string, DateTime, or DBNull).</param>
        /// <returns>UTC date-time or null for empty values.</returns>
        /// <exception cref="NotSupportedException">Thrown when <paramref name="value"/> uses an unexpected CLR type.</exception>
        public static DateTime? FromIsoDateTimeUtc(object value)
        {
            // Null, DBNull and the empty string all map to null, so callers can tell "no value"
            // from a real time.
            if (value == null || value == System.DBNull.Value)
            {
                return null;
            }

            if (value is string s)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return null;
                }

                // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal
                // converts text with an offset to UTC. For example "T12:00:00+02:00" comes back as
                // 10:00 with Kind Utc. The null provider means the current culture.
                return DateTime.Parse(s, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
            }

            if (value is DateTime dateTime)
            {
                // Only Local values are converted. A DateTime with Kind Unspecified is returned
                // unchanged and is taken to be UTC already.
                if (dateTime.Kind == DateTimeKind.Local)
                {
                    dateTime = dateTime.ToUniversalTime();
                }

                return dateTime;
            }

            // Types other than string and DateTime fail loudly instead of being turned into text.
            throw new NotSupportedException(
                "FromIsoDateTimeUtc does not support type " + value.GetType().FullName + ".");
        }

        /// <summary>
        /// Serializes a nullable UTC date-time to ISO 8601 for the document layout "date-time".
        /// </summary>
        /// <param name="value">Date-time to serialize, or null.</param>
        /// <returns>Empty string for null; otherwise round-trip ISO 8601 text.</returns>
        public static string ToIsoDateTimeUtc(DateTime? value)
        {
            if (!value.HasValue)
            {
                // Null becomes an empty string, the same value FromIsoDateTimeUtc reads back as
                // null, so the two methods round-trip.
                return string.Empty;
            }

            // The "O" round-trip format keeps all fractional digits and the Kind. A Utc value ends
            // with "Z", while an Unspecified one has no offset suffix.
            return value.Value.ToString("O");
        }

        public static DataTable GetRow(DataTable tblSource, int Pos)
        {
            // Clone copies the schema only, and ImportRow then copies the one row at Pos with its
            // values. A Pos outside the rows throws IndexOutOfRangeException.
            DataTable Rst = tblSource.Clone();
            Rst.ImportRow(tblSource.Rows[Pos]);
            // Marking the copy as unchanged means later edits on it show up as modifications of a
            // clean single-row table.
            Rst.AcceptChanges();
            return Rst;
        }

        /// <summary>
        /// Writes row 0 of tblBuf back over row Pos of the target, column by column by name. This
        /// pairs with GetRow for an edit-a-copy workflow. tblBuf must have every column the target
        /// has, or the indexer throws.
        /// </summary>
        public static void SetRow(DataTable tblTarget, int Pos, DataTable tblBuf)
        {
            string field;
            for (int i = 0; i < tblTarget.Columns.Count; i++)
            {
                field = tblTarget.Columns[i].ColumnName;
                tblTarget.Rows[Pos][field] = tblBuf.Rows[0][field];
            }
            // AcceptChanges runs on the whole target table, so it also commits any other pending
            // edits in the table, not only the row just written.
            tblTarget.AcceptChanges();
        }

        /// <summary>
        /// Reads the format written by SaveGridColumns: one "displayIndex;width" entry per column,
        /// separated by '|', in column order. For example "1;80|0;120" swaps the first two columns
        /// and sets their widths to 80 and 120.
        /// </summary>
        public static void ReadGridColumns(DataGridView Grid, string SavedColumns)
        {
            string[] cols;
            cols = SavedColumns.Split('|');
            string[] columnParts;
            for (int i = 0; i < Grid.Columns.Count; i++)
            {
                try
                {
                    columnParts = cols[i].Split(';');
                    Grid.Columns[i].DisplayIndex = Convert.ToInt32(columnParts[0]);
                    Grid.Columns[i].Width = Convert.ToInt32(columnParts[1]);
                }
                catch { /* nothing to do */ }
            }
        }

        /// <summary>
        /// Produces "displayIndex;width" entries joined by '|' in column-collection order, which
        /// ReadGridColumns applies back by position. A grid with no columns gives "".
        /// </summary>
        public static string SaveGridColumns(DataGridView Grid)
        {
            string rst = "";
            for (int i = 0; i < Grid.Columns.Count; i++)
            {
                // A separator is added only before the second and later entries, so the string
                // neither starts nor ends with '|'.
                if (rst != "")
                {
                    rst = rst + "|";
                }
                rst = rst + Grid.Columns[i].DisplayIndex.ToString() + ";" + Grid.Columns[i].Width.ToString();
            }
            return rst;
        }

        public static void TableSort(DataTable tbl, string FieldName, string Direction)
        {
            if (tbl == null)
            {
                // A null table is ignored instead of throwing, so callers need not check before
                // sorting.
                return; // Nothing to do
            }
            if (tbl.Rows.Count == 0)
            {
                return; // Nothing to do
            }

            using (DataView dv = new DataView(tbl))
            {
                // Uses DataView sort syntax, so Direction is expected to be "ASC" or "DESC". For
                // example FieldName "Name" and Direction "DESC" give "Name DESC".
                dv.Sort = FieldName + " " + Direction;
                using (DataTable sortedTable = dv.ToTable())
                {
                    {
                        // The same DataTable instance is cleared and refilled from the sorted
                        // copy, instead of being replaced. Anything holding a reference to tbl,
                        // such as a binding, sees the new order.
                        tbl.Clear();
                        tbl.Merge(sortedTable);
                    }
                    // Rows brought in by Merge are committed so the sorted table looks unchanged
                    // afterwards.
                    tbl.AcceptChanges();
                }
            }
        }

        public static string IntToHex8(int N)
        {
            // Leading zeros are added and then only the last 8 digits are kept. Example: 255 gives
            // "000000FF" and then "0x000000FF". A negative value prints as its 8-digit two's
            // complement, so -1 gives "0xFFFFFFFF".
            string rst = "00000000" + N.ToString("X");
            rst = "0x" + rst.Substring(rst.Length - 8);
            return rst;
        }

        public static string IntToHex4(int N)
        {
            // Same pad-then-take-the-end method with 4 digits. Higher digits are cut off: 0x12345
            // gives "0x2345", and -1 gives "0xFFFF".
            string rst = "0000" + N.ToString("X");
            rst = "0x" + rst.Substring(rst.Length - 4);
            return rst;
        }

        public static string IntToHex2(int N)
        {
            // Keeps only the last 2 hex digits: 300 (0x12C) gives "0x2C", and -1 gives "0xFF".
            string rst = "00" + N.ToString("X");
            rst = "0x" + rst.Substring(rst.Length - 2);
            return rst;
        }

 
        public static int HexToInt(string H)
        {
            // The first two characters are removed without checking them, so the text must carry a
            // two-character prefix such as "0x". HexNumber reads 8 digits as two's complement:
            // "0xFFFFFFFF" gives -1.
            return int.Parse(H.Remove(0, 2), System.Globalization.NumberStyles.HexNumber);
        }


        public static long HexToInt64(string H)
        {
            // Same prefix rule as HexToInt. Here 16 digits make the two's complement boundary, so
            // "0xFFFFFFFFFFFFFFFF" gives -1.
            return long.Parse(H.Remove(0, 2), System.Globalization.NumberStyles.HexNumber);
        }

        public static uint HexToUInt64(string H)
        {
            // Despite its name this parses into a 32-bit unsigned value. More than 8 significant
            // digits throw OverflowException, and "0xFFFFFFFF" gives 4294967295.
            return UInt32.Parse(H.Remove(0, 2), System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Format slots: {0} is the hex text as the caller gave it, and {1} is the data type.
        /// </summary>
        static string ERRORMESSAGE_OUTOFRANGE = "{0} hexadecimal number is out of range {1}";

        /// <summary>
        /// Turns hex text into decimal text for an integer type given by its exact upper-case name.
        /// Signed types read the digits as two's complement of the type's width: INT8 "0xFF" gives
        /// "-1", and "0x80" gives "-128". Real types fall into the default case and throw.
        /// </summary>
        public static string HexToDec(string aValue, string aDataType)
        {
            string Result = "";
            try
            {
                String strVal = aValue;
                // Only a lower-case "0x" prefix is removed. "0X12" is left whole, and the parse
                // then throws FormatException, which this method does not catch.
                if (strVal.StartsWith("0x"))
                {
                    strVal = strVal.Remove(0, 2);
                }

                switch (aDataType)
                {
                    case "INT8":
                        Result = Convert.ToString(SByte.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case "UNSIGNED8":
                        Result = Convert.ToString(Byte.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case "INT16":
                        Result = Convert.ToString(Int16.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case "INT64":
                        Result = Convert.ToString(Int64.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case "UNSIGNED16":
                        Result = Convert.ToString(UInt16.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case "INT32":
                        Result = Convert.ToString(Int32.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case "UNSIGNED32":
                        Result = Convert.ToString(UInt32.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case "UNSIGNED64":
                        Result = Convert.ToString(UInt64.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    default:
                        throw new Exception("Wrong Data Type.");
                }
            }
            catch (OverflowException)
            {
                // Overflow means more digits than the type can hold. Unsigned types always report
                // TooHighException. For signed types the choice depends on the first character of
                // the original aValue, before any prefix was removed.
                if (!CTool.IsSignedDataType(aDataType))
                {
                    throw new TooHighException(string.Format(ERRORMESSAGE_OUTOFRANGE, aValue, aDataType));
                }
                string hexSign = aValue[0].ToString().ToUpper();
                // A leading hex digit from 7 to F gives TooLowException, any other character gives
                // TooHighException. For example INT8 "FFF" starts with 'F', so TooLow. "0x1FF"
                // starts with '0', so TooHigh.
                if (hexSign == "7" || hexSign == "8" || hexSign == "9" || hexSign == "A" || hexSign == "B" || hexSign == "C" || hexSign == "D" || hexSign == "E" || hexSign == "F")
                {
                    throw new TooLowException(string.Format(ERRORMESSAGE_OUTOFRANGE, aValue, aDataType));
                }
                else
                {
                    throw new TooHighException(string.Format(ERRORMESSAGE_OUTOFRANGE, aValue, aDataType));
                }
            }
            return Result;
        }

        /// <summary>
        /// Enum-typed twin of the string overload, with the same lower-case "0x" stripping and the
        /// same two's complement reading. REAL32, REAL64 and string types reach the default case
        /// and throw "Wrong Data Type.".
        /// </summary>
        public static string HexToDec(string aValue, ODDataType aDataType)
        {
            string Result = "";
            try
            {
                String strVal = aValue;
                if (strVal.StartsWith("0x"))
                {
                    strVal = strVal.Remove(0, 2);
                }

                switch (aDataType)
                {
                    case ODDataType.INT8:
                        Result = Convert.ToString(SByte.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case ODDataType.UNSIGNED8:
                        Result = Convert.ToString(Byte.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case ODDataType.INT16:
                        Result = Convert.ToString(Int16.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case ODDataType.INT64:
                        Result = Convert.ToString(Int64.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case ODDataType.UNSIGNED16:
                        Result = Convert.ToString(UInt16.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case ODDataType.INT32:
                        Result = Convert.ToString(Int32.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case ODDataType.UNSIGNED32:
                        Result = Convert.ToString(UInt32.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    case ODDataType.UNSIGNED64:
                        Result = Convert.ToString(UInt64.Parse(strVal, System.Globalization.NumberStyles.HexNumber));
                        break;
                    default:
                        throw new Exception("Wrong Data Type.");
                }
            }
            catch (OverflowException)
            {
                // Same overflow classification as the string overload. It is based on the first
                // character of the unstripped aValue, with unsigned types always reported as
                // TooHighException.
                if (!CTool.IsSignedDataType(aDataType))
                {
                    throw new TooHighException(string.Format(ERRORMESSAGE_OUTOFRANGE, aValue, aDataType));
                }
                string hexSign = aValue[0].ToString().ToUpper();
                if (hexSign == "7" || hexSign == "8" || hexSign == "9" || hexSign == "A" || hexSign == "B" || hexSign == "C" || hexSign == "D" || hexSign == "E" || hexSign == "F")
                {
                    throw new TooLowException(string.Format(ERRORMESSAGE_OUTOFRANGE, aValue, aDataType));
                }
                else
                {
                    throw new TooHighException(string.Format(ERRORMESSAGE_OUTOFRANGE, aValue, aDataType));
                }
            }
            return Result;
        }

        public static string DecToHex(String aValue, string aDataType)
        {
            // The type name is parsed without regard to case through ToODDataType, so "int16"
            // works here, unlike HexToDec(string, string). An unknown name throws
            // ArgumentException.
            return CTool.DecToHex(aValue, CTool.ToODDataType(aDataType));
        }

        /// <summary>
        /// The output has no "0x" prefix and is zero-padded to the full width of the type. Example:
        /// UNSIGNED16 "300" gives "12C", padded to "000012C", and the last 4 digits are "012C".
        /// </summary>
        public static string DecToHex(String aValue, ODDataType aDataType)
        {
            string rst;
            switch (aDataType)
            {
                case ODDataType.INT8:
                    // NumberStyles.Integer allows surrounding whitespace and a leading sign.
                    // Negative signed values print as two's complement of the type width, for
                    // example INT8 "-1" gives "FF". Out-of-range input throws OverflowException,
                    // which is not translated here.
                    rst = "00" + SByte.Parse(aValue, System.Globalization.NumberStyles.Integer).ToString("X");
                    rst = rst.Substring(rst.Length - 2);
                    break;
                case ODDataType.UNSIGNED8:
                    rst = "00" + Byte.Parse(aValue, System.Globalization.NumberStyles.Integer).ToString("X");
                    rst = rst.Substring(rst.Length - 2);
                    break;
                case ODDataType.INT16:
                    rst = "0000" + Int16.Parse(aValue, System.Globalization.NumberStyles.Integer).ToString("X");
                    rst = rst.Substring(rst.Length - 4);
                    break;
                case ODDataType.UNSIGNED16:
                    rst = "0000" + UInt16.Parse(aValue, System.Globalization.NumberStyles.Integer).ToString("X");
                    rst = rst.Substring(rst.Length - 4);
                    break;
                case ODDataType.INT32:
                    rst = "00000000" + Int32.Parse(aValue, System.Globalization.NumberStyles.Integer).ToString("X");
                    rst = rst.Substring(rst.Length - 8);
                    break;
                case ODDataType.UNSIGNED32:
                    rst = "00000000" + UInt32.Parse(aValue, System.Globalization.NumberStyles.Integer).ToString("X");
                    rst = rst.Substring(rst.Length - 8);
                    break;
                case ODDataType.INT64:
                    // Sixteen zeros of padding match the 64-bit width. INT64 "-1" gives
                    // "FFFFFFFFFFFFFFFF", and 255 gives "00000000000000FF".
                    rst = "0000000000000000" + Int64.Parse(aValue, System.Globalization.NumberStyles.Integer).ToString("X");
                    rst = rst.Substring(rst.Length - 16);
                    break;
                case ODDataType.UNSIGNED64:
                    rst = "0000000000000000" + UInt64.Parse(aValue, System.Globalization.NumberStyles.Integer).ToString("X");
                    rst = rst.Substring(rst.Length - 16);
                    break;
                default:
                    throw new Exception("Wrong Data Type.");
            }
            return rst;
        }

        /// <summary>
        /// Checks that decimal text fits the named type and returns it in normal form. Integer
        /// types are re-printed, so "+007" gives "7" and " 5 " gives "5". Names must match exactly
        /// in upper case, and a FormatException from bad text goes to the caller.
        /// </summary>
        public static string DecToDec(String aValue, string aDataType)
        {
            string Result = "";
            try
            {
                switch (aDataType)
                {
                    case "INT8":
                        Result = Convert.ToString(SByte.Parse(aValue, System.Globalization.NumberStyles.Integer));
                        break;
                    case "UNSIGNED8":
                        Result = Convert.ToString(Byte.Parse(aValue, System.Globalization.NumberStyles.Integer));
                        break;
                    case "INT16":
                        Result = Convert.ToString(Int16.Parse(aValue, System.Globalization.NumberStyles.Integer));
                        break;
                    case "UNSIGNED16":
                        Result = Convert.ToString(UInt16.Parse(aValue, System.Globalization.NumberStyles.Integer));
                        break;
                    case "INT32":
                        Result = Convert.ToString(Int32.Parse(aValue, System.Globalization.NumberStyles.Integer));
                        break;
                    case "UNSIGNED32":
                        Result = Convert.ToString(UInt32.Parse(aValue, System.Globalization.NumberStyles.Integer));
                        break;
                    case "REAL32":
                        // The parse only checks that the text is a valid float in the current
                        // culture. The result is then thrown away, because the next line returns
                        // the caller's text unchanged.
                        Result = Convert.ToString(Single.Parse(aValue));
                        // necessary for convert to double strings
                        // example 3,2 --> to double? --> 3
                        // example 3,25 --> 3,25
                        Result = aValue;
                        break;
                    case "INT64":
                        Result = Convert.ToString(Int64.Parse(aValue, System.Globalization.NumberStyles.Integer));
                        break;
                    case "UNSIGNED64":
                        Result = Convert.ToString(UInt64.Parse(aValue, System.Globalization.NumberStyles.Integer));
                        break;
                    case "REAL64":
                        // As with REAL32, the double parse only validates the text, and the
                        // original text is kept as the result.
                        Result = Convert.ToString(Double.Parse(aValue));
                        Result = aValue; //necessary for convert to double strings
                        break;
                    default:
                        throw new Exception("Wrong Data Type.");
                }
            }
            catch (OverflowException)
            {
                // Overflow is classified by the first character of the input alone. A leading
                // culture negative sign means TooLowException, and anything else, including
                // leading whitespace, means TooHighException.
                string nSign = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NegativeSign;
                if (aValue.Substring(0, 1) == nSign)
                {
                    throw new TooLowException("Value is lower than Minimum Value!");
                }
                else
                {
                    throw new TooHighException("Value is higher than Maximum Value!");
                }
            }
            return Result;
        }

        /// <summary>
        /// Accepts decimal text with a fraction and converts it to the named type, rounding to the
        /// nearest integer with ties to even. For example "2.5" gives 2 and "3.5" gives 4 for INT8.
        /// Either '.' or ',' is accepted as the separator.
        /// </summary>
        public static string DecFloatToDec(string strD, string DataType)
        {
            string Result = "";
            try
            {
                string NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                strD = strD.Replace(".", NumberDecimalSeparator).Replace(",", NumberDecimalSeparator);
                // Text that is not a number throws FormatException, which is not caught here. Only
                // an OverflowException from the later narrowing is turned into TooLowException or
                // TooHighException.
                Double d = Convert.ToDouble(strD);
                switch (DataType)
                {
                    case "INT8":
                        Result = Convert.ToString(Convert.ToSByte(d));
                        break;
                    case "UNSIGNED8":
                        Result = Convert.ToString(Convert.ToByte(d));
                        break;
                    case "INT16":
                        Result = Convert.ToString(Convert.ToInt16(d));
                        break;
                    case "UNSIGNED16":
                        Result = Convert.ToString(Convert.ToUInt16(d));
                        break;
                    case "INT32":
                        Result = Convert.ToString(Convert.ToInt32(d));
                        break;
                    case "UNSIGNED32":
                        Result = Convert.ToString(Convert.ToUInt32(d));
                        break;
                    case "REAL32":
                        // Real types are re-printed with Convert.ToString in the current culture's
                        // default format, so the text can be shorter than what ToString(object)
                        // would produce.
                        Result = Convert.ToString(Convert.ToSingle(d));
                        break;
                    case "INT64":
                        Result = Convert.ToString(Convert.ToInt64(d));
                        break;
                    case "UNSIGNED64":
                        Result = Convert.ToString(Convert.ToUInt64(d));
                        break;
                    case "REAL64":
                        Result = Convert.ToString(Convert.ToDouble(d));
                        break;
                    default:
                        throw new Exception("Wrong Data Type.");
                }
            }
            catch (OverflowException)
            {
                String nSign = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NegativeSign;
                // strD already holds the separator-normalized text here, and only its first
                // character is compared with the culture's negative sign to choose TooLow or
                // TooHigh.
                if (strD.Substring(0, 1) == nSign)
                {
                    throw new TooLowException("Value is lower than Minimum Value!");
                }
                else
                {
                    throw new TooHighException("Value is higher than Maximum Value!");
                }
            }
            return Result;
        }

        /// <summary>
        /// data is the decimal text of a raw 32-bit value and is first parsed as Int32. Unsigned
        /// 32-bit values above 2147483647 must therefore arrive as their negative signed form, or
        /// Convert throws OverflowException.
        /// </summary>
        public static string ConvertSMAResult(string data, SMADataType dataType)
        {
            int value = 0;
            switch (dataType)
            {
                case SMADataType.REAL32:
                    {
                        value = Convert.ToInt32(data);
                        // REAL32 reinterprets the same 32 bits as a float. For example
                        // "1065353216" (0x3F800000) becomes 1.0f and is printed through
                        // ToString(object) with round-trip precision.
                        UInt32SingleUnion bits = new UInt32SingleUnion((UInt32)value);
                        return ToString(bits.AsSingle);
                    }
                case SMADataType.UNSIGNED32:
                    {
                        value = Convert.ToInt32(data);
                        // The narrowing casts keep only the low bits in the default unchecked
                        // context. UNSIGNED32 "-1" gives "4294967295", INT16 "65535" gives "-1",
                        // and UNSIGNED16 "65536" gives "0".
                        return ToString((UInt32)value);
                    }
                case SMADataType.UNSIGNED16:
                    {
                        value = Convert.ToInt32(data);
                        return ToString((UInt16)value);
                    }
                case SMADataType.INT16:
                    {
                        value = Convert.ToInt32(data);
                        return ToString((Int16)value);
                    }
                case SMADataType.UNSIGNED8:
                    {
                        value = Convert.ToInt32(data);
                        return ToString((byte)value);
                    }
                case SMADataType.INT8:
                    {
                        value = Convert.ToInt32(data);
                        return ToString((SByte)value);
                    }
                // Types not listed, such as 64-bit or string types, pass through as the original
                // text.
                default: return data;
            }
        }

        /// <summary>
        /// Reverse of ConvertSMAResult for the two types that need it. The value goes back into
        /// signed 32-bit decimal text, and every other type is returned unchanged.
        /// </summary>
        public static string ConvertBackSMAResult(string data, SMADataType dataType)
        {
            switch (dataType)
            {
                case SMADataType.UNSIGNED32:
                    // The unsigned value is cast to int, so values above Int32.MaxValue turn
                    // negative: "4294967295" gives "-1", matching what ConvertSMAResult expects
                    // back.
                    return ((int)ToUInt(data)).ToString();

                case SMADataType.REAL32:
                    {
                        // The text is parsed with either separator, and the float's 32 bits are
                        // returned as a signed integer. For example "1" gives "1065353216".
                        Single singleValue = ToSingle(data);
                        UInt32SingleUnion bits = new UInt32SingleUnion(singleValue);
                        return ((int)bits.AsUInt32).ToString();
                    }
            }
            return data;
        }

        /// <summary>
        /// E-HIP specific range check.
        /// </summary>
        public static void CheckSMARange(DataRow row, string strVal)
        {
            // The row's DataType column is parsed with case-sensitive Enum.Parse. Limits come from
            // fixed type tables, not from the row's limit columns, so this check only enforces the
            // natural range of the type.
            long min = 0;
            long max = 0;
            try
            {
                ODDataType type = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(row["DataType"]));
                switch (type)
                {
                    case (ODDataType.REAL32):
                        {
                            // The REAL32 bounds are the full float range, so only values beyond
                            // float's extremes are rejected.
                            float minFloat = MinValueOfReal32();
                            float maxFloat = MaxValueOfReal32();
                            float sVal = ToSingle(strVal);
                            if (sVal < minFloat)
                            {
                                throw new TooLowException("Value is lower than Min Value!");
                            }
                            else if (sVal > maxFloat)
                            {
                                throw new TooHighException("Value is larger than Max Value!");
                            }
                        }
                        break;
                    case (ODDataType.UNICODE_STRING):
                        {
                            // nothing to do
                        }
                        break;
                    case (ODDataType.VISIBLE_STRING):
                        {
                            // nothing to do
                        }
                        break;
                    default:
                        {
                            // The limits are looked up by type name in MinValueOfDataType and
                            // MaxValueOfDataType. Types missing from those tables, such as REAL64
                            // or UNSIGNED64, throw there and end up as "Internal Error.".
                            min = CTool.MinValueOfDataType(type.ToString());
                            max = CTool.MaxValueOfDataType(type.ToString());
                            // The value must be integer text in the current culture. "1.5" throws
                            // FormatException, which the final catch turns into "Internal Error.".
                            long x = ToInt64(strVal);
                            if (x < min)
                            {
                                throw new TooLowException("Value is lower than Min Value!");
                            }
                            else if (x > max)
                            {
                                throw new TooHighException("Value is larger than Max Value!");
                            }
                        }
                        break;
                }
            }
            catch (TooLowException)
            {
                // The range exceptions are rethrown with throw;, which keeps their type and stack
                // trace, so they are not swallowed by the general catch below.
                throw;
            }
            catch (TooHighException)
            {
                throw;
            }
            catch
            {
                // Every other failure, including an unparseable DataType, an unsupported type or
                // bad number text, is replaced by a plain "Internal Error." exception, and the
                // original cause is lost.
                throw new Exception("Internal Error.");
            }
        }

        /// <summary>
        /// N-HIP specific range check. Owns N-HIP specific set of ODDataTypes.
        /// </summary>
        public static void CheckRange(DataRow row, string strVal)
        {
            // Unlike CheckSMARange, this reads the bounds from the row's "lowlimit" and
            // "highlimit" columns and compares the value with them. The row must have DataType,
            // lowlimit and highlimit columns, or the general catch turns the failure into
            // "Internal Error.".
            try
            {
                ODDataType type = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(row["DataType"]));
                switch (type)
                {
                    case (ODDataType.REAL32):
                        {
                            // ToSingle maps a DBNull limit to 0, so an empty limit cell for a
                            // REAL32 row acts as a bound of 0, not as no bound.
                            float minFloat = ToSingle(row["lowlimit"]);
                            float maxFloat = ToSingle(row["highlimit"]);
                            float sVal = ToSingle(strVal);
                            if (sVal < minFloat)
                            {
                                throw new TooLowException("Value is lower than Min Value!");
                            }
                            else if (sVal > maxFloat)
                            {
                                throw new TooHighException("Value is larger than Max Value!");
                            }
                        }
                        break;
                    case (ODDataType.REAL64):
                        {
                            double minFloat = ToDouble(row["lowlimit"]);
                            double maxFloat = ToDouble(row["highlimit"]);
                            double sVal = ToDouble(strVal);
                            if (sVal < minFloat)
                            {
                                throw new TooLowException("Value is lower than Min Value!");
                            }
                            else if (sVal > maxFloat)
                            {
                                throw new TooHighException("Value is larger than Max Value!");
                            }
                        }
                        break;
                    case (ODDataType.UNICODE_STRING):
                        {
                            // nothing to do
                        }
                        break;
                    // For VISIBLE_STRING the limits bound the text length, not its content. With
                    // limits 1 and 16, "" gives TooLowException and a 17-character string gives
                    // TooHighException.
                    case (ODDataType.VISIBLE_STRING):
                        {
                            // long.Parse of a DBNull cell's empty text throws FormatException, so
                            // VISIBLE_STRING and integer rows need both limit cells filled in.
                            long min = long.Parse(row["lowlimit"].ToString());
                            long max = long.Parse(row["highlimit"].ToString());
                            long x = ToInt64(strVal.Length);
                            if (x < min)
                            {
                                throw new TooLowException("Value is lower than Min Value!");
                            }
                            else if (x > max)
                            {
                                throw new TooHighException("Value is larger than Max Value!");
                            }
                        }
                        break;
                    // UNSIGNED64 has its own branch because limits and values above Int64.MaxValue
                    // do not fit the long comparison used by the default branch.
                    case (ODDataType.UNSIGNED64):
                        {
                            UInt64 minL = UInt64.Parse(row["lowlimit"].ToString());
                            UInt64 maxL = UInt64.Parse(row["highlimit"].ToString());
                            UInt64 sValL = ToUInt64(strVal);
                            if (sValL < minL)
                            {
                                throw new TooLowException("Value is lower than Min Value!");
                            }
                            else if (sValL > maxL)
                            {
                                throw new TooHighException("Value is larger than Max Value!");
                            }
                        }
                        break;
                    default:
                        {
                            // Every other integer type is compared as long. The reals, strings and
                            // UNSIGNED64 have already been handled by their own cases.
                            long min = long.Parse(row["lowlimit"].ToString());
                            long max = long.Parse(row["highlimit"].ToString());
                            long x = ToInt64(strVal);
                            if (x < min)
                            {
                                throw new TooLowException("Value is lower than Min Value!");
                            }
                            else if (x > max)
                            {
                                throw new TooHighException("Value is larger than Max Value!");
                            }
                        }
                        break;
                }
            }
            catch (TooLowException)
            {
                throw;
            }
            catch (TooHighException)
            {
                throw;
            }
            catch
            {
                // As in CheckSMARange, range exceptions pass through unchanged, while any other
                // exception becomes a plain "Internal Error.".
                throw new Exception("Internal Error.");
            }
        }

        public static Boolean isHexChar(char C)
        {
            string Filter = "0123456789ABCDEF";
            // Only upper-case digits count: 'a' to 'f' return false, so callers must upper-case
            // characters first.
            return (Filter.IndexOf(C) >= 0);
        }

        public static Boolean isHexPrefix(String H)
        {
            if (H.Length < 2)
            {
                return false;
            }
            // The prefix test is case-sensitive and needs the lower-case form. "0X1F" returns
            // false, and strings shorter than 2 characters return false before Substring can
            // throw.
            if (H.Substring(0, 2) != "0x")
            {
                return false;
            }
            return true;
        }

        public static Boolean isDigitKey(Keys K)
        {
            // Accepts the top-row digit keys and the numeric keypad digits. Modifier state is not
            // checked, so Shift with D1 also counts as a digit key.
            if ((K >= Keys.D0 & K <= Keys.D9) | (K >= Keys.NumPad0 & K <= Keys.NumPad9))
            {
                return true;
            }
            return false;
        }

        public static Boolean isHexKey(Keys K)
        {
            // Keys values are key codes, not characters, so the letters A to F match whether or
            // not Shift or Caps Lock is active.
            if ((K >= Keys.D0 & K <= Keys.D9) | (K >= Keys.NumPad0 & K <= Keys.NumPad9) | K == Keys.A | K == Keys.B | K == Keys.C | K == Keys.D | K == Keys.E | K == Keys.F)
            {
                return true;
            }
            return false;
        }

        public static bool IsControllerKey(KeyEventArgs aKey)
        {
            // Lists the navigation, editing and clipboard keys, such as Ctrl+C, Shift+Insert and
            // Shift+Delete, so key filters can let them through while blocking other input.
            if (aKey.KeyCode == Keys.Back ||
                aKey.KeyCode == Keys.Up ||
                aKey.KeyCode == Keys.Down ||
                aKey.KeyCode == Keys.Left ||
                aKey.KeyCode == Keys.Right ||
                aKey.KeyCode == Keys.Insert ||
                aKey.KeyCode == Keys.Delete ||
                aKey.KeyCode == Keys.Home ||
                aKey.KeyCode == Keys.End ||
                (aKey.KeyCode == Keys.A && aKey.Control) ||
                (aKey.KeyCode == Keys.C && aKey.Control) ||
                (aKey.KeyCode == Keys.V && aKey.Control) ||
                (aKey.KeyCode == Keys.X && aKey.Control) ||
                (aKey.KeyCode == Keys.Insert && aKey.Control) ||
                (aKey.KeyCode == Keys.Insert && aKey.Shift) ||
                (aKey.KeyCode == Keys.Delete && aKey.Shift))
            {
                return true;
            }
            return false;
        }

        public static bool IsSignedDataType(string aDataType)
        {
            // The name is parsed without regard to case. An unknown name throws ArgumentException
            // from Enum.Parse before the switch is reached.
            return IsSignedDataType(CTool.ToODDataType(aDataType));
        }

        public static bool IsSignedDataType(ODDataType aDataType)
        {
            // REAL32 and REAL64 count as signed. String types, and any other member not listed,
            // throw instead of returning a result.
            switch (aDataType)
            {
                case ODDataType.UNSIGNED8:
                case ODDataType.UNSIGNED16:
                case ODDataType.UNSIGNED32:
                case ODDataType.UNSIGNED64:
                    return false;
                case ODDataType.INT8:
                case ODDataType.INT16:
                case ODDataType.INT32:
                case ODDataType.REAL32:
                case ODDataType.INT64:
                case ODDataType.REAL64:
                    return true;
                default:
                    throw new Exception("Wrong Data Type.");
            }
        }

        public static bool isValidSMAAddressInHex(string address)
        {
            try
            {
                // AllowHexSpecifier accepts only hex digits: no "0x" prefix, no sign and no
                // surrounding whitespace. At most 8 significant digits fit. Empty text, null and
                // text that overflows all return false through the catch.
                uint.Parse(address, NumberStyles.AllowHexSpecifier);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static string FormatSMAAddress(string address)
        {
            if (!isValidSMAAddressInHex(address))
            {
                throw new ArgumentException();
            }
            // The text is left-padded to 8 digits but never cut and never upper-cased, so "ff"
            // gives "0x000000ff".
            return "0x" + address.PadLeft(8, '0');
        }

        public static string FormatSMAAddress(UInt32 address)
        {
            // "X" prints upper-case digits, so 255 gives "0x000000FF", unlike the string overload,
            // which keeps the caller's letter case.
            return "0x" + string.Format("{0:X}", address).PadLeft(8, '0');
        }

        /// <summary>
        /// value is decimal text, and the result is decimal text too. Both signed and unsigned
        /// types are handled by name, and names missing from MaxValueOfDataType, such as UNSIGNED64
        /// or the reals, throw "Wrong Data Type.".
        /// </summary>
        public static string SetBit(string value, string dataType, int bitIndex, bool bitValue)//set the bit at port index to bit value
        {
            long retVal = long.Parse(value);
            long comparator = 1;
            // C# masks a long shift count to its low 6 bits, so bitIndex 64 acts like 0 and 65
            // like 1.
            long bitMask = comparator << bitIndex;
            long maxValOfDataType = MaxValueOfDataType(dataType);

            // For a signed narrow type a bit above the maximum is the sign bit: for INT8 the max
            // is 127 and 1<<7 = 128, which is more than 127. For INT64, 1<<63 is negative and
            // never more than the max, so the plain OR/AND path sets the sign bit directly.
            if (CTool.IsSignedDataType(dataType) && (comparator << bitIndex) > maxValOfDataType)
            {
                //negativ's bit manipulation
                if (retVal >= 0 && bitValue)
                {
                    // Setting the sign bit on a non-negative value subtracts 2^(width-1). INT8 5
                    // becomes 5-128 = -123, the same as the two's complement pattern 0x85.
                    retVal = retVal - maxValOfDataType - 1;
                }
                else
                {
                    if (retVal < 0 && !bitValue)
                    {
                        // Clearing the sign bit on a negative value adds 2^(width-1) back, so INT8
                        // -123 becomes 5. In other cases, where the sign bit already has the
                        // wanted state, the value is left as it is.
                        retVal = retVal + maxValOfDataType + 1;
                    }
                }
            }//positiv's bit manipulation
            else
            {
                if (bitValue)
                {
                    // Lower bits are set or cleared on the long value. For negative narrow values
                    // the low bits of the long two's complement match the narrow type's bits, so
                    // INT8 -123 with bit 0 cleared gives -124.
                    retVal = retVal | bitMask; //high
                }
                else
                {
                    retVal = retVal & ~bitMask; //low
                }
            }

            return retVal.ToString();
        }

        /// <summary>
        /// Upper bounds by exact upper-case type name, all as Int64. UNSIGNED64 and the reals are
        /// not in the table and throw. CheckSMARange and the bit helpers depend on that.
        /// </summary>
        public static Int64 MaxValueOfDataType(string aDataType)
        {
            switch (aDataType)
            {
                case "INT8": return (Int64)(127);
                case "UNSIGNED8": return (Int64)(255);

                case "INT16": return (Int64)(32767);
                case "INT64": return (Int64)(9223372036854775807);
                case "UNSIGNED16": return (Int64)(65535);

                case "INT32": return (Int64)(2147483647);
                case "UNSIGNED32": return (Int64)(4294967295);

                default: throw new Exception("Wrong Data Type.");
            }
        }

        /// <summary>
        /// Same table keyed by enum. UNSIGNED64 needs MaxValueOfUInt64, and the reals need
        /// MaxValueOfReal32 or MaxValueOfReal64.
        /// </summary>
        public static Int64 MaxValueOfDataType(ODDataType aDataType)
        {
            switch (aDataType)
            {
                case ODDataType.INT8: return (Int64)(127);
                case ODDataType.UNSIGNED8: return (Int64)(255);

                case ODDataType.INT16: return (Int64)(32767);
                case ODDataType.INT64: return (Int64)(9223372036854775807);
                case ODDataType.UNSIGNED16: return (Int64)(65535);

                case ODDataType.INT32: return (Int64)(2147483647);
                case ODDataType.UNSIGNED32: return (Int64)(4294967295);

                default: throw new Exception("Wrong Data Type.");
            }
        }

        public static Single MaxValueOfReal32()
        {
            return Single.MaxValue;
        }

        public static Double MaxValueOfReal64()
        {
            return Double.MaxValue;
        }

        public static UInt64 MaxValueOfUInt64()
        {
            return UInt64.MaxValue;
        }

        /// <summary>
        /// Lower bounds for the same type names as MaxValueOfDataType. The unsigned types give 0,
        /// and unknown names throw "Wrong Data Type.".
        /// </summary>
        public static Int64 MinValueOfDataType(string dataType)
        {
            switch (dataType)
            {
                case "INT8": return (Int64)(-128);
                case "UNSIGNED8": return (Int64)(0);

                case "INT16": return (Int64)(-32768);
                case "INT64": return (Int64)(-9223372036854775808);
                case "UNSIGNED16": return (Int64)(0);

                case "INT32": return (Int64)(-2147483648);
                case "UNSIGNED32": return (Int64)(0);

                default: throw new Exception("Wrong Data Type.");
            }
        }

        public static Single MinValueOfReal32()
        {
            // Single.MinValue is the most negative finite float, not the smallest positive one, so
            // it works as a lower range bound.
            return Single.MinValue;
        }

        public static Double MinValueOfReal64()
        {
            return Double.MinValue;
        }

        public static UInt64 MinValueOfUInt64()
        {
            return 0;
        }

        /// <summary>
        /// Reads one bit from decimal text under the same sign-bit rule as SetBit. For signed
        /// narrow types, any bit index above the maximum reports the sign: INT8 -1 gives 1 for bit
        /// 7 and also for bit 10.
        /// </summary>
        public static int GetBit(string value, string dataType, int bitIndex)  //get the value bit at port index position
        {
            long retVal = long.Parse(value);
            long comparator = 1;
            long bitMask = comparator << bitIndex;
            long maxValOfDataType = MaxValueOfDataType(dataType);

            // Example: INT8 -123 at bit 7 returns 1 because the value is negative. UNSIGNED8 255
            // at bit 9 takes the mask path and returns 0, since 512 & 255 is 0.
            if (CTool.IsSignedDataType(dataType) && (comparator << bitIndex) > maxValOfDataType)
            {
                if (retVal < 0)
                {
                    return 1;
                }
                return 0;
            }

            // For negative values the long two's complement bits within the type width match the
            // narrow type's: INT8 -123 is 0x85, so bit 0 gives 1 and bit 1 gives 0.
            if ((retVal & bitMask) != 0)
            {
                return 1; //high
            }
            return 0; //low
        }

        public static string StringFloatTOIPStringFloat(string p)
        {
            // Turns every comma into a dot, so "3,25" becomes "3.25". Group-separator commas are
            // replaced as well.
            return p.Replace(",", ".");
        }

        public static string StringIPFloatTOStringFloat(string p)
        {
            String NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            return p.Replace(".", NumberDecimalSeparator).Replace(",", NumberDecimalSeparator);
        }

        public static int GetTimeInMs(string time)
        {
            // Seconds text becomes whole milliseconds, and the cast truncates toward zero:
            // "1.2345" gives 1234.5, which becomes 1234. The text is parsed through ToSingle, so
            // either separator works, but an empty string throws.
            return (int)(CTool.ToSingle(time) * 1000);
        }

        public static int GetTimeAtBeginEndInMs(string time)
        {
            // Same calculation as GetTimeInMs, seconds text times 1000, truncated toward zero.
            return (int)(CTool.ToSingle(time) * 1000);
        }

        public static string GetTimeSpanInStr(TimeSpan ts)
        {
            string NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Produces "mm:ss" followed by the culture separator and 3-digit milliseconds. Only
            // the Minutes part is used, so hours are dropped: 1h 2m 3.045s gives "02:03.045".
            return String.Format("{0}{1}:{2}{3}{4}",
                    (ts.Minutes < 0 || ts.Seconds < 0 || ts.Milliseconds < 0) ? "-" : "",
                    Math.Abs(ts.Minutes).ToString().PadLeft(2, '0'),
                    Math.Abs(ts.Seconds).ToString().PadLeft(2, '0'),
                    NumberDecimalSeparator,
                    Math.Abs(ts.Milliseconds).ToString().PadLeft(3, '0'));
        }

        public static string GetTimeFormatForTrace(int Minutes, int Seconds, decimal Milliseconds)
        {
            string NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Example in a '.' culture: 1, 2 and 3.5 give "01:02.003'500000". The milliseconds are
            // formatted as "003.500000", and their separator is swapped for the apostrophe so only
            // one culture separator remains.
            return Minutes.ToString("00") + CTool.MINUTE_SECOND_SEPARATOR + Seconds.ToString("00") + NumberDecimalSeparator + Milliseconds.ToString("000.000000").Replace(NumberDecimalSeparator, CTool.SUB_MILLI_SECOND_SEPARATOR);
        }

        /// <summary>
        /// Reads the fixed-width trace format and returns total seconds as decimal text. Minutes
        /// must be exactly two digits, because the positions are fixed. Any exception returns the
        /// literal "Format Error" instead of throwing.
        /// </summary>
        public static string ConvertTimeFormat(string s)
        {
            try
            {
                string NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                int seconds = CTool.ToInt(s.Substring(0, 2)) * 60;
                seconds = seconds + CTool.ToInt(s.Substring(3, 2));
                string fraction = s.Substring(6, 3);
                // The 3 millisecond digits and the 6 sub-millisecond digits together make a
                // 9-digit fraction of a second. Trailing zeros are then trimmed:
                // "01:02.003'500000" gives 62 seconds and the fraction "0035", so the result is
                // "62.0035".
                fraction = fraction + s.Substring(10, 6);
                fraction = fraction.TrimEnd('0');
                string t = "";
                if (fraction == "")
                {
                    // When the fraction is all zeros, only the whole seconds are returned, with no
                    // separator, for example "62".
                    t = String.Format("{0}", seconds);
                }
                else
                {
                    t = String.Format("{0}{1}{2}", seconds, NumberDecimalSeparator, fraction);
                }
                return t;
            }
            catch
            {
                return "Format Error";
            }
        }

        public static double GetTimeMsFromTimeFormatForTrace(string s)
        {
            string NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Unlike ConvertTimeFormat, minutes may have any number of digits, because the
            // position of the first colon is searched for.
            int colonIndex = s.IndexOf(":");
            // Example: "01:02.003'500000" gives 1*60000 + 2*1000 + 3.5 = 62003.5 ms. The fraction
            // text after the seconds and one separator character has its apostrophe turned back
            // into a decimal separator.
            return CTool.ToDouble(s.Substring(0, colonIndex)) * 60000
                 + CTool.ToDouble(s.Substring(colonIndex + 1, 2)) * 1000
                 + CTool.ToDouble(s.Substring(colonIndex + 1 + 2 + 1, s.Length - (colonIndex + 1 + 2 + 1)).Replace(CTool.SUB_MILLI_SECOND_SEPARATOR, NumberDecimalSeparator));
        }

        /// <summary>
        /// Turns a numeric value into display text of at most nine characters in the chosen
        /// representation. String types are rejected before anything else.
        /// </summary>
        public static string FormatToFit(double aValue, Representation aRepresentation, ODDataType aDataType)
        {
            if (aDataType == ODDataType.UNICODE_STRING || aDataType == ODDataType.VISIBLE_STRING)
            {
                throw new Exception("Could not generate report, due to the string based channel is not allowed!");
            }

            if (aRepresentation == Representation.Hex)
            {
                // Hex bypasses the length budget. ToHex may return 64-bit values split over two
                // lines.
                return ToHex(aValue, aDataType);
            }

            String NumberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            const int MAX_CHARACTER_LENGTH = 9;
            // The integer part may have up to 7 digits for non-negative values and 6 for negative
            // ones, leaving room for the minus sign. Example: 12345678 is more than 10^7 and goes
            // to scientific form, and so does -1234567.5.
            int rangeLength = aValue >= 0 ? MAX_CHARACTER_LENGTH - 2 : MAX_CHARACTER_LENGTH - 3;
            double maxRangeValue = Math.Pow(10, rangeLength);
            if (Math.Abs(aValue) > maxRangeValue)
            {
                return ScientificFormat(aValue, MAX_CHARACTER_LENGTH, NumberDecimalSeparator);
            }

            string valuestring = aValue.ToString();
            //Return original value, if already fits
            if (valuestring.Length <= MAX_CHARACTER_LENGTH)
            {
                // Values whose default text already fits nine characters come back unchanged, so
                // "0" and "1E-10" are never reformatted.
                return valuestring;
            }

            //Return already Scientific format, if value is not fit
            if (valuestring.Contains("E"))
            {
                return ScientificFormat(aValue, MAX_CHARACTER_LENGTH, NumberDecimalSeparator);
            }

            //If any decimal, calculate position
            int DecimalPosition = valuestring.Contains(NumberDecimalSeparator) ? valuestring.IndexOf(NumberDecimalSeparator) : valuestring.Length;

            // This is the number of decimals left after the integer digits and the separator.
            // "3.14159265358979" has its separator at index 1, which leaves 7 decimals, so the
            // result is "3.1415927". Math.Max stops the count going negative.
            int decimalLength = Math.Max(MAX_CHARACTER_LENGTH - DecimalPosition - 1, 0);
            // Rounding is away from zero, so halves round up in magnitude, unlike the half-to-even
            // rounding Convert uses elsewhere.
            double roundedValue = Math.Round(aValue, decimalLength, MidpointRounding.AwayFromZero);
            string result = roundedValue.ToString("F" + decimalLength.ToString(), (CultureInfo.CurrentCulture));

            //Remove extra zeroes at the end of the value
            int resultLength = result.Length;
            // Trailing zeros and then a trailing separator are trimmed only when the text has a
            // decimal separator, so integers like "1000000" keep their zeros. For example
            // "1.0000000" becomes "1".
            while ((result.Substring(0, resultLength).Contains(NumberDecimalSeparator)) && (result.Substring(0, resultLength).EndsWith("0") || result.Substring(0, resultLength).EndsWith(NumberDecimalSeparator)))
            {
                resultLength--;
            }
            return result.Substring(0, resultLength);
        }

        private static string ScientificFormat(double aValue, int maxCharacterLength, string decimalSeparator)
        {
            // Mantissa decimals are 4 for non-negative values and 3 for negative ones, so "d.dddd"
            // plus "E00" stays at nine characters. Example: 123456789 gives "1.2346E08".
            int rangeLength = aValue >= 0 ? maxCharacterLength - 5 : maxCharacterLength - 6;

            //Extend int calculation with the decimals
            if (Math.Abs(aValue) < 1)
            {
                // Values below 1 in magnitude have a negative exponent and need one more character
                // for its minus sign. That costs one decimal: 1.23456789E-07 gives "1.235E-07".
                rangeLength--;
            }

            // In a custom format the '.' is replaced by the culture's decimal separator. That is
            // why the trimming loop compares against the separator passed in and not against a
            // literal dot.
            String valuestring = aValue.ToString("0." + new String('0', rangeLength) + "E00");
            string mantissa = valuestring.Substring(0, valuestring.IndexOf('E'));
            string exponent = valuestring.Substring(valuestring.IndexOf('E'));

            //Remove extra zeroes at the end of the value
            int mantissaLength = mantissa.Length;
            // Trailing zeros and then a dangling separator are trimmed from the mantissa only, so
            // 100000000 gives "1.0000E08", which becomes "1E08".
            while (mantissa.Substring(0, mantissaLength).EndsWith("0") || mantissa.Substring(0, mantissaLength).EndsWith(decimalSeparator))
            {
                mantissaLength--;
            }
            return mantissa.Substring(0, mantissaLength) + exponent;
        }

        /// <summary>
        /// Casts the double through Int64 (a positive 64-bit value directly) to an unsigned integer
        /// of the type's width, so signed types show the bit pattern in two's complement form.
        /// 64-bit values are split into two 8-digit halves joined by "\n" so each line stays short.
        /// </summary>
        private static string ToHex(double aValue, ODDataType aDataType)
        {
            switch (aDataType)
            {
                case ODDataType.INT8:
                case ODDataType.UNSIGNED8:
                    // Example: INT8 -1 goes to Int64 -1, then to byte 0xFF, giving "0xFF".
                    // UNSIGNED8 200 gives "0xC8".
                    return String.Format("0x{0:X2}", (byte)(Int64)(aValue));
                case ODDataType.INT16:
                case ODDataType.UNSIGNED16:
                    return String.Format("0x{0:X4}", (UInt16)(Int64)(aValue));
                case ODDataType.INT32:
                case ODDataType.UNSIGNED32:
                    return String.Format("0x{0:X8}", (UInt32)(Int64)(aValue));
                case ODDataType.INT64:
                case ODDataType.UNSIGNED64:
                    // Negative values go through Int64 to get the two's complement pattern, so -1
                    // gives "FFFFFFFFFFFFFFFF". Non-negative values are cast straight to UInt64,
                    // so values above Int64.MaxValue keep their magnitude.
                    string UInt64As16chrString = String.Format("{0:X16}", aValue < 0 ? (UInt64)(Int64)(aValue) : (UInt64)(aValue));
                    return "0x" + UInt64As16chrString.Remove(8) + "\n" + UInt64As16chrString.Remove(0, 8);
                case ODDataType.REAL32:
                    // BitConverter gives bytes in machine byte order. On a little-endian machine
                    // 1.0f gives bytes 00 00 80 3F, which prints as "0x0000803F".
                    byte[] floatBytes = BitConverter.GetBytes((float)aValue);
                    return "0x" + BitConverter.ToString(floatBytes).Replace("-", "");
                case ODDataType.REAL64:
                    // The 8-byte double becomes 16 hex characters, which are split into two
                    // 8-character lines, the same layout as the 64-bit integers.
                    string doubleAsHexString = BitConverter.ToString(BitConverter.GetBytes(aValue)).Replace("-", "");
                    return "0x" + doubleAsHexString.Remove(8) + "\n" + doubleAsHexString.Remove(0, 8);
                default:
                    // Any other type falls back to the decimal fitting path. String types throw
                    // there, as they do in FormatToFit.
                    return FormatToFit(aValue, Representation.Default, aDataType);
            }
        }

        /// <summary>
        /// If postfixes are not ending with "x" or "X" we calculate the Hex string appropriately 
        /// ("0x"-> "0", "0x34" --> "34"). Otherwise we skip Hex conversion.
        /// </summary>
        public static string GetHexPostfix(string s)
        {
            string HexPostfix = "";
            // The prefix test ignores case, so "0X1f" gives "1f", and "0x" on its own gives "".
            // Any text without the prefix, including a single character, is returned unchanged.
            if (s.Length > 1 && s.Substring(0, 2).ToUpper() == "0X")
            {
                if (s.Length == 2) HexPostfix = "";
                else HexPostfix = s.Substring(2);
            }
            else HexPostfix = s;
            return HexPostfix;
        }

        public static string GetDSPValueStringDataType(string NewValueRep, Representation Rep, string strODDataType, double ScalingValue)
        {
            // The type name is parsed case-sensitively here, unlike ToODDataType, so "int16"
            // throws ArgumentException.
            return GetDSPValue(NewValueRep, Rep, (ODDataType)Enum.Parse(typeof(ODDataType), strODDataType), ScalingValue);
        }

        /// <summary>
        /// Turns value text into display text for the given representation. Dec checks the value
        /// fits the type and normalizes it, Scaled divides by ScalingValue, and Default and Hex
        /// pass the text through. A representation not listed returns "".
        /// </summary>
        public static string GetDSPValue(string NewValueRep, Representation Rep, ODDataType ODDataType, double ScalingValue)
        {
            string disp_val = "";
            try
            {
                // UNICODE_STRING returns early, before any representation is applied.
                // VISIBLE_STRING is handled inside the switches, where it also passes through
                // unchanged.
                if (ODDataType == RalveLin.ODDataType.UNICODE_STRING)
                {
                    return NewValueRep;
                }

                switch (Rep)
                {
                    case (Representation.Dec):
                        {
                            switch (ODDataType)
                            {
                                case (RalveLin.ODDataType.INT8):
                                    // Integer text is parsed and printed again, so range errors
                                    // show up here. INT8 "200" throws OverflowException, which
                                    // becomes TooHighException below.
                                    disp_val = Convert.ToSByte(NewValueRep).ToString();
                                    break;
                                case (RalveLin.ODDataType.UNSIGNED8):
                                    disp_val = Convert.ToByte(NewValueRep).ToString();
                                    break;
                                case (RalveLin.ODDataType.INT16):
                                    disp_val = Convert.ToInt16(NewValueRep).ToString();
                                    break;
                                case (RalveLin.ODDataType.UNSIGNED16):
                                    disp_val = Convert.ToUInt16(NewValueRep).ToString();
                                    break;
                                case (RalveLin.ODDataType.INT32):
                                    disp_val = Convert.ToInt32(NewValueRep).ToString();
                                    break;
                                case (RalveLin.ODDataType.UNSIGNED32):
                                    disp_val = Convert.ToUInt32(NewValueRep).ToString();
                                    break;
                                case (RalveLin.ODDataType.REAL32):
                                    // Reals use the separator-tolerant parser and the round-trip
                                    // ToString(object), so "1,5" and "1.5" give the same display
                                    // text.
                                    disp_val = CTool.ToString(CTool.ToSingle(NewValueRep));
                                    break;
                                case (RalveLin.ODDataType.INT64):
                                    disp_val = Convert.ToInt64(NewValueRep).ToString();
                                    break;
                                case (RalveLin.ODDataType.UNSIGNED64):
                                    disp_val = Convert.ToUInt64(NewValueRep).ToString();
                                    break;
                                case (RalveLin.ODDataType.REAL64):
                                    disp_val = CTool.ToString(CTool.ToDouble(NewValueRep));
                                    break;
                                case (RalveLin.ODDataType.VISIBLE_STRING):
                                case (RalveLin.ODDataType.UNICODE_STRING):
                                    disp_val = NewValueRep;
                                    break;
                            }
                        }
                        break;
                    case (Representation.Default):
                        {
                            disp_val = NewValueRep;
                        }
                        break;
                    case (Representation.Hex):
                        {
                            disp_val = NewValueRep;
                        }
                        break;
                    case (Representation.Scaled):
                        {
                            switch (ODDataType)
                            {
                                case (RalveLin.ODDataType.INT8):
                                    // The scaled value is rounded to the nearest integer with ties
                                    // to even. With ScalingValue 10, INT8 "25" gives 2.5, which
                                    // becomes "2", while "35" becomes "4".
                                    disp_val = Convert.ToSByte(CTool.ToDouble(NewValueRep) / ScalingValue).ToString();
                                    break;
                                case (RalveLin.ODDataType.UNSIGNED8):
                                    disp_val = Convert.ToByte(CTool.ToDouble(NewValueRep) / ScalingValue).ToString();
                                    break;
                                case (RalveLin.ODDataType.INT16):
                                    disp_val = Convert.ToInt16(CTool.ToDouble(NewValueRep) / ScalingValue).ToString();
                                    break;
                                case (RalveLin.ODDataType.UNSIGNED16):
                                    disp_val = Convert.ToUInt16(CTool.ToDouble(NewValueRep) / ScalingValue).ToString();
                                    break;
                                case (RalveLin.ODDataType.INT32):
                                    disp_val = Convert.ToInt32(CTool.ToDouble(NewValueRep) / ScalingValue).ToString();
                                    break;
                                case (RalveLin.ODDataType.UNSIGNED32):
                                    disp_val = Convert.ToUInt32(CTool.ToDouble(NewValueRep) / ScalingValue).ToString();
                                    break;
                                case (RalveLin.ODDataType.REAL32):
                                    disp_val = CTool.ToString(CTool.ToSingle(CTool.ToDouble(NewValueRep) / ScalingValue));
                                    break;
                                case (RalveLin.ODDataType.INT64):
                                    disp_val = Convert.ToInt64(CTool.ToDouble(NewValueRep) / ScalingValue).ToString();
                                    break;
                                case (RalveLin.ODDataType.UNSIGNED64):
                                    disp_val = Convert.ToUInt64(CTool.ToDouble(NewValueRep) / ScalingValue).ToString();
                                    break;
                                case (RalveLin.ODDataType.REAL64):
                                    disp_val = CTool.ToString(CTool.ToDouble(CTool.ToDouble(NewValueRep) / ScalingValue));
                                    break;
                                case (RalveLin.ODDataType.VISIBLE_STRING):
                                case (RalveLin.ODDataType.UNICODE_STRING):
                                    disp_val = NewValueRep;
                                    break;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (OverflowException)
            {
                string nSign = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NegativeSign;
                // The overflow is classified only by whether the original text starts with the
                // culture's negative sign.
                if (NewValueRep.Substring(0, 1) == nSign)
                {
                    throw new TooLowException("Value is lower than Minimum Value!");
                }
                else
                {
                    throw new TooHighException("Value is higher than Maximum Value!");
                }
            }
            return disp_val;
        }


        /// <summary>
        /// Checks the message length nubmer and throws an exception if its negative or greater than 8
        /// </summary>
        /// <param name="length">This parameter indicates the length send to API</param>
        internal static void CheckCANMessageLength(byte length)
        {
            // byte values run from 0 to 255, so lengths 0 through 8 pass and 9 through 255 throw.
            if (length < 0 || length > 8)
            {
                throw new ArgumentOutOfRangeException("CAN message length must be in [0,8]!");
            }
        }

        /// <summary>
        /// Replaces the LF characters in the parameter to CR+LF if it only had LF before.
        /// </summary>
        /// <param name="p">string to be converted</param>
        /// <returns>the converted string</returns>
        public static string ReplaceLFCharacter(string p)
        {
            // CR+LF is first collapsed to LF so existing CR+LF pairs are not doubled, and then
            // every LF is expanded. "a\r\nb\nc" gives CR+LF before both b and c. Where NewLine is
            // "\n", the text comes back unchanged.
            return p.Replace(Environment.NewLine, "\n").Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Replaces invalid character to _ 
        /// </summary>
        /// <param name="fileName">string to be converted</param>
        /// <returns>the converted string</returns>
        public static string ReplaceInvalidFileNameChars(string fileName)
        {
            // Each character that the platform reports as invalid in file names becomes '_'. On
            // Windows "a/b:c" gives "a_b_c". Path separators are replaced too, so the result is
            // only a name, never a path.
            foreach (var invalidChar in System.IO.Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalidChar, '_');
            }

            return fileName;
        }

        /// <summary>
        /// Add a log string to the previous log strings
        /// </summary>
        /// <param name="aLogStr">the previous log string</param>
        /// <param name="aNewEntry">the new log entry</param>
        /// <returns>the extentes log string</returns>
        public static string ExtendLogStr(string aLogStr, string aNewEntry)
        {
            // A null or empty log takes the new entry alone, so the result never starts with the
            // "; " separator.
            if (String.IsNullOrEmpty(aLogStr))
            {
                aLogStr = aNewEntry;
            }
            else
            {
                aLogStr += "; " + aNewEntry;
            }
            return aLogStr;
        }

        public static bool IsUnsigned(ODDataType aDataType)
        {
            // Only the four UNSIGNED widths count as unsigned. The reals and the string types
            // return false.
            return aDataType == ODDataType.UNSIGNED8 ||
                   aDataType == ODDataType.UNSIGNED16 ||
                   aDataType == ODDataType.UNSIGNED32 ||
                   aDataType == ODDataType.UNSIGNED64;
        }

        public static bool IsInt(ODDataType aDataType)
        {
            // Only the four signed integer widths count. Unsigned integers and the reals return
            // false, so IsInt and IsUnsigned never both return true.
            return aDataType == ODDataType.INT8 ||
                   aDataType == ODDataType.INT16 ||
                   aDataType == ODDataType.INT32 ||
                   aDataType == ODDataType.INT64;
        }

        public static bool IsNumber(ODDataType aDataType)
        {
            // This compares enum values, so it returns true for every member whose underlying
            // value is REAL64's or lower. The result therefore depends on the order in which
            // ODDataType declares its members.
            return (aDataType <= ODDataType.REAL64);
        }

        public static ODDataType ToODDataType(string aDataType)
        {
            // The parse ignores case. Like all Enum.Parse calls, it also accepts numeric text such
            // as "3", even if no member has that value.
            return (ODDataType)Enum.Parse(typeof(ODDataType), aDataType, true);
        }

        public static ODResponseType ToODResponseType(string aResponseType)
        {
            // This parse is case-sensitive, unlike ToODDataType, so the response-type text must
            // match the member name exactly.
            return (ODResponseType)Enum.Parse(typeof(ODResponseType), aResponseType);
        }

        public static SMADataType ToSMADataType(string aDataType)
        {
            // The parse ignores case. An unknown name throws ArgumentException.
            return (SMADataType)Enum.Parse(typeof(SMADataType), aDataType, true);
        }

        public static SMAResponseType ToSMAResponseType(string aResponseType)
        {
            // Case-sensitive, like ToODResponseType.
            return (SMAResponseType)Enum.Parse(typeof(SMAResponseType), aResponseType);
        }

        public static DTrace.ChannelType ToChannelType(string aChannelType)
        {
            return (DTrace.ChannelType)Enum.Parse(typeof(DTrace.ChannelType), aChannelType, true);
        }

        public static Representation ToRepresentation(string aRepresentation)
        {
            // The parse ignores case, so "hex" gives Representation.Hex.
            return (Representation)Enum.Parse(typeof(Representation), aRepresentation, true);
        }

        public static ODAccessType ToODAccessType(string aAccessType)
        {
            return (ODAccessType)Enum.Parse(typeof(ODAccessType), aAccessType, true);
        }

        public static bool IsReadOnly(ODAccessType aAccessType)
        {
            // Read-only means RO, CONST or TRO. The write-capable types, including RW, RTW and
            // TRW, are excluded.
            return aAccessType == ODAccessType.RO ||
                   aAccessType == ODAccessType.CONST ||
                   aAccessType == ODAccessType.TRO;
        }

        public static bool IsWriteOnly(ODAccessType aAccessType)
        {
            // Write-only means WO or TWO.
            return aAccessType == ODAccessType.WO ||
                   aAccessType == ODAccessType.TWO;
        }

        public static bool IsReadable(ODAccessType aAccessType)
        {
            // RW, RTW and TRW appear in both IsReadable and IsWritable. WO and TWO are the only
            // types listed that IsReadable does not accept.
            return aAccessType == ODAccessType.CONST ||
                   aAccessType == ODAccessType.RO ||
                   aAccessType == ODAccessType.RW ||
                   aAccessType == ODAccessType.RTW ||
                   aAccessType == ODAccessType.TRO ||
                   aAccessType == ODAccessType.TRW;
        }

        public static bool IsWritable(ODAccessType aAccessType)
        {
            // Writable covers the read-write types and the write-only types. CONST, RO and TRO are
            // not writable.
            return aAccessType == ODAccessType.RW ||
                   aAccessType == ODAccessType.WO ||
                   aAccessType == ODAccessType.RTW ||
                   aAccessType == ODAccessType.TRW ||
                   aAccessType == ODAccessType.TWO;
        }

        /// <summary>
        /// Gives the same widths as GetLength, with the reals by storage size. Unsupported types
        /// throw NotSupportedException with the type name as the message.
        /// </summary>
        public static int GetBitsCount(ODDataType aDataType)
        {
            switch (aDataType)
            {
                case (ODDataType.INT8):
                case (ODDataType.UNSIGNED8):
                    return 8;
                case (ODDataType.INT16):
                case (ODDataType.UNSIGNED16):
                    return 16;
                case (ODDataType.INT32):
                case (ODDataType.UNSIGNED32):
                case (ODDataType.REAL32):
                    return 32;
                case (ODDataType.INT64):
                case (ODDataType.UNSIGNED64):
                case (ODDataType.REAL64):
                    return 64;
                default:
                    throw new NotSupportedException(aDataType.ToString());
            }
        }
    }
}
