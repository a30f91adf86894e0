/*
 * Runs as a command-line client that parses two dates, logs in to a time clock and prints its
 * settings, then its employees and the timecards between those dates as tab-separated tables.
 * Every call after login goes through the downloader that Login returns, so the program stops if
 * no downloader comes back. An optional employee ID and last name trigger one edit before the
 * employee list is printed, so the printed list is read after that edit. Failures print the
 * exception type and message and give exit code 1.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace ObraTra.Colorado.Example
{
    /// <summary>
    /// Logs in to a time clock, prints its system information, employees and timecards, and can edit an employee's last name
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Five arguments are required; the employee ID and last name are optional.
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: URL USER PASSWORD FROM TO [EMPLOYEEID LASTNAME]   (dates as yyyy-MM-dd)");
                return 1;
            }

            try
            {
                // ParseExact throws a FormatException on input that is not exactly four-digit
                // year, two-digit month and two-digit day; the outer catch reports it before any
                // login.
                DateTime dtFrom = DateTime.ParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                DateTime dtTo = DateTime.ParseExact(args[4], "yyyy-MM-dd", CultureInfo.InvariantCulture);

                // A rejected login comes back as null here rather than as an exception, hence the
                // explicit check.
                ColoradoWebDownloader objDownloader = ColoradoWebDownloader.Login(args[0], args[1], args[2]);
                if (objDownloader == null)
                {
                    Console.WriteLine("The clock did not take that user name and password.");
                    return 1;
                }

                ColoradoSystemInformation objInfo = objDownloader.GetSystemInformation();
                Console.WriteLine("Serial number:      " + objInfo.ClockSerialNumber);
                Console.WriteLine("Software revision:  " + objInfo.ClockSoftwareRevision);
                Console.WriteLine("Clock number:       " + objInfo.ClockNumber);
                Console.WriteLine("Schema version:     " + objInfo.DatabaseSchemaVersion);
                Console.WriteLine("Day start:          " + objInfo.DayStartTime.ToString("HH:mm"));
                Console.WriteLine("Week start:         " + objInfo.WeekStart);
                Console.WriteLine("Current pay period: " + objInfo.PayStartCurrent.ToString("yyyy-MM-dd") + " to " + objInfo.PayEndCurrent.ToString("yyyy-MM-dd"));
                Console.WriteLine("OT1, OT2:           " + objInfo.OT1Multiplier + ", " + objInfo.OT2Multiplier);

                // With exactly six arguments the employee ID is ignored, because the edit needs
                // both the ID and the last name.
                if (args.Length > 6)
                {
                    // Only the last name is supplied; the other nine parameters after the ID are
                    // null. A non-numeric ID makes int.Parse throw, which ends the run with exit
                    // code 1.
                    bool bEdited = objDownloader.EditEmployee(int.Parse(args[5]), null, null, null, null, null, args[6], null, null, null);
                    Console.WriteLine("EditEmployee returned " + bEdited);
                }

                PrintTable("Employees", objDownloader.GetEmployeeList());
                // The inner catch lets a range with no timecards print a note and still exit with
                // 0.
                try
                {
                    PrintTable("Timecards from " + args[3] + " to " + args[4], objDownloader.GetTimeCardExportDataTable(dtFrom, dtTo));
                }
                catch (NoDataFoundException)
                {
                    Console.WriteLine("The clock has no timecards from " + args[3] + " to " + args[4] + ".");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Prints a title, the column names and a line per row, tab-separated
        /// </summary>
        private static void PrintTable(string title, DataTable dtTable)
        {
            Console.WriteLine();
            Console.WriteLine(title);
            // The header uses column order, which matches the ItemArray order of each row below.
            Console.WriteLine(string.Join("\t", dtTable.Columns.Cast<DataColumn>().Select(column => column.ColumnName)));
            foreach (DataRow objRow in dtTable.Rows)
            {
                // string.Join turns each value into text with ToString, so a DBNull value prints
                // as an empty field.
                Console.WriteLine(string.Join("\t", objRow.ItemArray));
            }
        }
    }
}
