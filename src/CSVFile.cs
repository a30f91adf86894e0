/*
 * Reads a comma-separated byte stream into a DataTable and then reshapes that table into a typed
 * time-card table. StreamToDataTable pulls one line at a time through GetCSVLine, which ends a
 * line only at a CRLF outside double quotes. It splits each line with CSVCommaSplit, takes the
 * first line as column names, and picks column types from the header names and the first data row.
 * ConvertDataTableToTimeCard keeps only the column names it recognizes, gives each one a fixed
 * type, and turns INTINDATE and INTOUTDATE minute counts into dates. The methods share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Collections;
using System.Diagnostics;

namespace ObraTra.Colorado
{
    static class CSVFile
    {
        /// <summary>
        /// Each byte is cast straight to a char, so a multi-byte character becomes several chars.
        /// It returns the line length without the CRLF, or -1 only when the stream has ended and
        /// nothing was read. An empty line returns 0, so the caller keeps reading. For bytes a,"b
        /// CR LF c" CR LF it returns the 8 chars a,"b CR LF c".
        /// </summary>
        private static int GetCSVLine(Stream csvFileStream, ref string returnValue)
        {
            returnValue = "";
            bool inString = false;      // special case if you're reading an entire line of a string with a \r\n in it
            int readin = csvFileStream.ReadByte(); // read the first character
            // A last line with no CRLF ends the loop at EOF and is still returned with its length.
            while (readin >= 0)     // < 0 is EOF, so if we're in the middle of a line it doesn't matter
            {
                Char c = (Char)(readin);
                // A doubled quote toggles the flag twice and leaves it unchanged, so escaped
                // quotes do not end the quoted state.
                if (c == '\"') inString = !inString;    // when inString is true, this should contain a unique situation
                returnValue += c;
                // A lone CR or LF, or any CRLF inside quotes, stays in the text.
                if (!(inString) && returnValue.EndsWith("\r\n")) // if it's the normal case, and it's EOL, then remove the EOL and finish
                {
                    returnValue = returnValue.Substring(0, returnValue.Length - 2);
                    break;
                }
                readin = csvFileStream.ReadByte(); // read the next character
            }
            if (readin < 0 && returnValue.Length == 0)    // indicate EOF only if we're done reading a line
                return -1;
            return returnValue.Length;
        }
        /// <summary>
        /// Commas inside quotes do not split. The opening and closing quote chars stay in the
        /// field, and a doubled quote inside a quoted field becomes one quote. For 1,"a,""b""", the
        /// fields are 1, then "a,"b"", then an empty field.
        /// </summary>
        private static string[] CSVCommaSplit(string inputString)
        {
            ArrayList splitStrings = new ArrayList();
            string splitString = "";
            bool inString = false;
            for (int i = 0; i < inputString.Length; i++)
            {
                Char c = inputString[i];
                switch (c)
                {
                    case '\"':
                        if (inString && ((i + 1) < inputString.Length) && (inputString[i + 1] == '\"'))
                        {
                            splitString += '\"';
                            i++;    // skip the next one
                        }
                        else
                        {
                            inString = !inString;
                            splitString += c;
                        }
                        break;
                    case ',':
                        if (!inString)
                        {
                            splitStrings.Add(splitString);
                            splitString = "";
                        }
                        else
                        {
                            splitString += c;
                        }
                        break;
                    default:
                        splitString += c;
                        break;
                }
            }
            splitStrings.Add(splitString);    // the last field, even when the line ends with a comma
            return (string[])splitStrings.ToArray(typeof(string));
        }
        /// <summary>
        /// Reads every line before building anything and skips blank lines. It returns null when no
        /// non-blank line exists. Data rows whose field count differs from the header's are
        /// dropped.
        /// </summary>
        public static DataTable StreamToDataTable(Stream csvFileStream)
        {   // we are not supporting insane csv files, like ones with /r or /n instead of /r/n
            ArrayList csvLines = new ArrayList();
            int rowLength = 0;
            while (rowLength >= 0)
            {
                string csvFileString = "";
                rowLength = GetCSVLine(csvFileStream, ref csvFileString);
                if (csvFileString != "")
                {
                    string[] splitCSVString = CSVCommaSplit(csvFileString);
                    ArrayList al = new ArrayList();
                    al.AddRange(splitCSVString);
                    csvLines.Add(al);
                }
            }
            if (csvLines.Count > 0)
            {
                DataTable dt = new DataTable();
                // first line is the header line, so these are defined
                ArrayList headerLine = (ArrayList)csvLines[0];
                for (int i = 0; i < headerLine.Count; i++)
                {
                    string columnName = (string)(headerLine[i]);
                    columnName = columnName.Trim(new char[] {'\"'});
                    DataColumn dc = new DataColumn();
                    dc.ColumnName = columnName;
                    // Upper-casing makes this case-insensitive. For example, intOutDate becomes an
                    // int column. INTIME is left untyped here, so the first-row guess decides its
                    // type.
                    if (columnName.ToUpper().StartsWith("INT") && columnName.ToUpper() != "INTIME")   // INTIME is the in-time, typed as OUTTIME is
                    {
                        dc.DataType = typeof(int);  // this will mess up boolean output but how the heck do we know?
                    }
                    dt.Columns.Add(dc);

                }
                for (int i = 1; i < csvLines.Count; i++)
                {
                    ArrayList al = (ArrayList)csvLines[i];
                    // A row with too many or too few fields is ignored.
                    if (al.Count == dt.Columns.Count)
                    {
                        // first pass: determine type of columns
                        if (i == 1)
                        {
                            // Types can be guessed only here, before the first row is added,
                            // because a DataColumn's type can't change once the table holds data.
                            // This pass runs only if the second stored line has the header's
                            // width. Otherwise the columns keep their header-based types.
                            for (int j = 0; j < al.Count; j++)
                            {
                                // Checks run in order: a quoted value gives string, a value with a
                                // dot that parses as a double gives double, and an empty value or
                                // an integer gives int. Anything else stays string. So "x", 3.5,
                                // an empty field and abc become string, double, int and string.
                                if (dt.Columns[j].DataType != typeof(int)) // all these checks are here if the header isn't set accurately in the begining
                                {
                                    string colVal = (string)(al[j]);
                                    if ((colVal.Length > 0) && (colVal.StartsWith("\"")) && (colVal.EndsWith("\"")))
                                        dt.Columns[j].DataType = typeof(string);
                                    else if (colVal.Contains(".") && Double.TryParse(colVal, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                                        dt.Columns[j].DataType = typeof(double);
                                    else if (colVal.Length == 0 || Int32.TryParse(colVal, out _))
                                        dt.Columns[j].DataType = typeof(int);   // other unquoted text stays a string
                                    // note that DateTime is not implemented. Really hard to tell if a string is a dateTime
                                }
                            }
                        }
                        object[] newRow = new object[al.Count];
                        for (int j = 0; j < al.Count; j++)
                        {
                            string s = (string)(al[j]);
                            // Int columns take every leading and trailing quote off before
                            // converting. A value that doesn't convert, including an empty one or
                            // 12.5, is stored as -1.
                            if (dt.Columns[j].DataType == typeof(int))
                            {
                                try
                                {
                                    newRow[j] = Convert.ToInt32(s.Trim(new char[] { '\"' })); // s.trim is necessary in ints because o/w kiosks is false
                                }
                                catch (Exception)
                                {
                                    newRow[j] = -1;
                                }
                            }
                            else if (dt.Columns[j].DataType == typeof(double))
                            {
                                try
                                {
                                    // Invariant culture makes '.' the decimal separator. A value
                                    // that doesn't convert is stored as 0.0.
                                    newRow[j] = Convert.ToDouble(s.Trim(new char[] { '\"' }), System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch (Exception)
                                {
                                    newRow[j] = 0.0;
                                }
                            }
                            else
                            {
                                // Trim removes every quote at each end, not just one pair, so
                                // "a,"b"" becomes a,"b.
                                newRow[j] = s.Trim(new char[] { '\"' });
                            }
                        }
                        dt.Rows.Add(newRow);
                    }
                }
                return dt;
            }
            return null;    // no rows in CSV
        }
        /// <summary>
        /// Column names are matched case-insensitively against a fixed list, and columns that are
        /// not listed are left out. Conversion errors are not caught here, so a value that can't be
        /// converted throws out of this method.
        /// </summary>
        public static DataTable ConvertDataTableToTimeCard(DataTable inputDataTable)
        {
            DataTable dt = new DataTable();
            for (int j = 0; j < inputDataTable.Columns.Count; j++)
            {
                Type columnType = null;
                switch (inputDataTable.Columns[j].ColumnName.ToUpper())
                {
                    case "FIRSTNAME":
                    case "MIDDLENAME":
                    case "LASTNAME":
                    case "DISPLAYAS":
                    case "ADDRESS":
                    case "VISIBLEID":
                    case "INDOW":
                    case "INFLAGS":
                    case "INNOTE":
                    case "OUTDOW":
                    case "OUTFLAGS":
                    case "OUTNOTE":
                    case "DEPARTMENT":
                    case "LUNCH":
                    case "INDATE":
                    case "OUTDATE":
                    case "INTIME":
                    case "OUTTIME":
                        columnType = typeof(string);
                        break;
                    case "EMPLOYEEID":
                    case "SORTDATE":
                    case "INPUNCHID":
                    case "INPUNCHTYPE":
                    case "OUTPUNCHID":
                    case "OUTPUNCHTYPE":
                    case "ADJ":
                    case "STD":
                    case "OT1":
                    case "OT2":
                    case "INTCALCFLAGS":
                    case "MOT1":
                    case "MOT2":
                        columnType = typeof(int);
                        break;
                    case "WAGE":
                        columnType = typeof(double);
                        break;
                    case "INTINDATE":
                    case "INTOUTDATE":
                        columnType = typeof(DateTime);
                        break;
                }

                // Names not listed above leave columnType null and are not copied.
                if (columnType != null)
                  dt.Columns.Add(inputDataTable.Columns[j].ColumnName, columnType);
            }
            for (int i = 0; i < inputDataTable.Rows.Count; i++)
            {
                // Values are looked up by column name in the input row, so the output keeps the
                // input's column order.
                object[] newRow = new object[dt.Columns.Count];
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    string columnName = dt.Columns[j].ColumnName;
                    if (dt.Columns[j].DataType == typeof(string))
                        newRow[j] = (inputDataTable.Rows[i][columnName]).ToString();
                    else if (dt.Columns[j].DataType == typeof(int))
                        newRow[j] = Convert.ToInt32(inputDataTable.Rows[i][columnName]);
                    else if (dt.Columns[j].DataType == typeof(DateTime))
                        newRow[j] = (new DateTime(2007, 1, 1)).AddMinutes(Convert.ToInt32(inputDataTable.Rows[i][columnName]));
                    else if (dt.Columns[j].DataType == typeof(double))
                        newRow[j] = Convert.ToDouble(inputDataTable.Rows[i][columnName]);
                }
                dt.Rows.Add(newRow);
            }
            // Writes index, name and first-row value, separated by tabs, to debug output.
            // Debug.WriteLine is compiled only into DEBUG builds.
            if (dt.Rows.Count > 0)
            {
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    Debug.WriteLine("" + j + "\t" + dt.Columns[j].ColumnName + "\t" + dt.Rows[0][j].ToString());
                }
            }
            return dt;
        }
    }
}
