/*
 * Runs ColoradoWebDownloader against a ColoradoClock that each test starts on two free loopback
 * ports, from a JSON file that StartClock writes, and Dispose stops that clock afterwards. Most
 * tests log in first and then call one downloader method against the clock's fixed rules,
 * employees and timecards, so each expected value can be traced back to that JSON. The clock keeps
 * a single session, so a second Login ends the first downloader's session, and the lost-session
 * tests rely on that.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using ObraTra.Colorado.Stubs;
using Xunit;

namespace ObraTra.Colorado.Tests
{
    /// <summary>
    /// Each call of the library, run against the stand-in clock on loopback ports
    /// </summary>
    public sealed class ColoradoWebDownloaderTests : IDisposable
    {
        private const string PASSWORD = "tick-tock";

        /// <summary>
        /// Both ports are picked when the instance is built, so Login_OtherProtocol_Throws has a
        /// port number even though it never starts a clock.
        /// </summary>
        private readonly int iHttpPort = GetFreePort();
        private readonly int iHttpsPort = GetFreePort();
        /// <summary>
        /// Stays null in a test that never calls StartClock, which is why Dispose checks it.
        /// </summary>
        private WebApplication objClock = null;

        private static int GetFreePort()
        {
            // Binding port 0 makes the system pick a free port; the listener is stopped right away
            // so that the clock can bind that port.
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int iPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
            objListener.Stop();
            return iPort;
        }

        /// <summary>
        /// Starts the stand-in clock with two employees and three timecards; returns its http address
        /// </summary>
        private string StartClock(string password = PASSWORD, bool defaultPassword = false, string useSsl = "0")
        {
            // The JSON goes into a temp file because ColoradoClock.Start takes a path.
            string strJsonPath = Path.GetTempFileName();
            // The placeholders fill in the password, defaultPassword and rule 153, whose value "1"
            // makes the clock redirect http logins to its https port. Dates are minutes after
            // 2007-01-01: 10475040 = 7274 days (2026-12-01) plus 480 minutes (08:00). Ben's
            // lastName holds a comma, and his null partnerKey ends his CSV row with an empty
            // field.
            File.WriteAllText(strJsonPath, $$"""
                {
                  "username": "admin", "password": "{{password}}", "defaultPassword": {{defaultPassword.ToString().ToLower()}},
                  "rules": [
                    {"intRuleMapsID": 3, "intBelongsToID": 0, "varRuleValue": "240"},
                    {"intRuleMapsID": 4, "intBelongsToID": 0, "varRuleValue": "1"},
                    {"intRuleMapsID": 20, "intBelongsToID": 0, "varRuleValue": "150"},
                    {"intRuleMapsID": 21, "intBelongsToID": 0, "varRuleValue": "200"},
                    {"intRuleMapsID": 36, "intBelongsToID": 0, "varRuleValue": "10471680"},
                    {"intRuleMapsID": 37, "intBelongsToID": 0, "varRuleValue": "10491840"},
                    {"intRuleMapsID": 38, "intBelongsToID": 0, "varRuleValue": "10451520"},
                    {"intRuleMapsID": 57, "intBelongsToID": 0, "varRuleValue": "1"},
                    {"intRuleMapsID": 121, "intBelongsToID": 0, "varRuleValue": "34"},
                    {"intRuleMapsID": 153, "intBelongsToID": 0, "varRuleValue": "{{useSsl}}"},
                    {"intRuleMapsID": 155, "intBelongsToID": 0, "varRuleValue": "7"},
                    {"intRuleMapsID": 162, "intBelongsToID": 0, "varRuleValue": "213"},
                    {"intRuleMapsID": 163, "intBelongsToID": 0, "varRuleValue": "CO-1"},
                    {"intRuleMapsID": 95, "intBelongsToID": 2, "varRuleValue": "Forklift"}
                  ],
                  "employees": [
                    {"employeeID": 1, "visibleID": "1001", "address": "", "displayAs": "Ana", "firstName": "Ana", "middleName": "", "lastName": "Ortiz", "active": true, "edited": 0, "partnerKey": ""},
                    {"employeeID": 2, "visibleID": "1002", "address": "", "displayAs": "Ben", "firstName": "Ben", "middleName": "", "lastName": "Hale, Jr.", "active": true, "edited": 0, "partnerKey": null}
                  ],
                  "timecards": [
                    {"employeeID": 2, "lastName": "Hale, Jr.", "inTime": "08:00a", "outTime": "04:30p", "intInDate": 10475040, "intOutDate": 10475550, "std": 480, "wage": 17.25},
                    {"employeeID": 1, "lastName": "Ortiz", "inTime": "09:00a", "outTime": "05:00p", "intInDate": 10476540, "intOutDate": 10477020, "std": 480, "wage": 15.5},
                    {"employeeID": 1, "lastName": "Ortiz", "inTime": "08:00a", "outTime": "04:00p", "intInDate": 10488000, "intOutDate": 10488480, "std": 480, "wage": 15.5}
                  ]
                }
                """);
            // Start waits for StartAsync, so the ports answer as soon as it returns.
            objClock = ColoradoClock.Start(strJsonPath, iHttpPort, iHttpsPort);
            return "http://127.0.0.1:" + iHttpPort;
        }

        public void Dispose()
        {
            if (objClock != null) objClock.StopAsync().Wait();
        }

        [Fact]
        public void Login_RightPasswordGivesDownloader_WrongGivesNull()
        {
            string strUrl = StartClock();
            Assert.NotNull(ColoradoWebDownloader.Login(strUrl, "admin", PASSWORD));
            // A wrong password leaves the clock's session as it was and gets the login form back
            // instead of a redirect.
            Assert.Null(ColoradoWebDownloader.Login(strUrl, "admin", "wrong"));
        }

        [Fact]
        public void Login_OtherProtocol_Throws()
        {
            // No clock is started here; the ftp scheme alone is expected to cause the exception.
            Assert.Throws<InvalidProtocolException>(() => ColoradoWebDownloader.Login("ftp://127.0.0.1:" + iHttpPort, "admin", PASSWORD));
        }

        [Fact]
        public void Login_DefaultPassword_Throws()
        {
            string strUrl = StartClock(defaultPassword: true);
            // With defaultPassword true the clock redirects a good login to /password.html instead
            // of /index.html.
            Assert.Throws<NeedToSetPasswordException>(() => ColoradoWebDownloader.Login(strUrl, "admin", PASSWORD));
        }

        [Fact]
        public void Login_ClockMovesToHttps_DownloaderFollows()
        {
            string strUrl = StartClock(useSsl: "1");
            // The http login gets a 301 to the https port; two employee rows afterwards show the
            // downloader logged in there and kept its session cookie.
            ColoradoWebDownloader objDownloader = ColoradoWebDownloader.Login(strUrl, "admin", PASSWORD);
            Assert.Equal(2, objDownloader.GetEmployeeList().Rows.Count);

            // The clock's certificate is accepted for the downloader's requests only: another request refuses it and gets no answer
            WebRequest objOtherRequest = WebRequest.Create("https://127.0.0.1:" + iHttpsPort + "/login.html");
            Assert.Null(Assert.Throws<WebException>(() => objOtherRequest.GetResponse()).Response);
        }

        [Fact]
        public void TimeCards_RangeGivesTypedRows()
        {
            ColoradoWebDownloader objDownloader = ColoradoWebDownloader.Login(StartClock(), "admin", PASSWORD);
            DataTable dtTimeCards;
            CultureInfo objCulture = CultureInfo.CurrentCulture;
            // The de-DE culture checks that dates sent to the clock and numbers read back do not
            // follow the current culture; finally restores it for later tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");  // a dot between day, month and year, a comma before decimals
            try
            {
                // The clock keeps cards whose in-date falls on a day from 12/01/26 to 12/02/26:
                // the cards at 10475040 (Dec 1) and 10476540 (1980 minutes later, Dec 2 09:00)
                // match, while 10488000 (Dec 10) does not.
                dtTimeCards = objDownloader.GetTimeCardExportDataTable(new DateTime(2026, 12, 1), new DateTime(2026, 12, 2));
            }
            finally
            {
                CultureInfo.CurrentCulture = objCulture;
            }

            Assert.Equal(2, dtTimeCards.Rows.Count);
            DataRow objRow = dtTimeCards.Rows[0];
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), objRow["intInDate"]);
            Assert.Equal(2, objRow["employeeID"]);
            // Under de-DE a comma marks decimals, yet the CSV's 17.25 is expected back as the
            // double 17.25.
            Assert.Equal(17.25, objRow["wage"]);
            Assert.Equal("Hale, Jr.", objRow["lastName"]);
            Assert.Equal("08:00a", objRow["inTime"]);
            Assert.Equal("04:30p", objRow["outTime"]);
        }

        [Fact]
        public void TimeCards_EmptyRange_Throws()
        {
            ColoradoWebDownloader objDownloader = ColoradoWebDownloader.Login(StartClock(), "admin", PASSWORD);
            // January has no cards, so the clock answers with an HTML page rather than CSV.
            Assert.Throws<NoDataFoundException>(() => objDownloader.GetTimeCardExportDataTable(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31)));
        }

        [Fact]
        public void SystemInformation_ReadsTheRules()
        {
            ColoradoSystemInformation objInfo = ColoradoWebDownloader.Login(StartClock(), "admin", PASSWORD).GetSystemInformation();

            // Rule 3 holds 240, and 240 minutes after 2007-01-01 is 04:00.
            Assert.Equal(new DateTime(2007, 1, 1, 4, 0, 0), objInfo.DayStartTime);
            Assert.Equal(34, objInfo.DatabaseSchemaVersion);
            Assert.Equal("CO-1", objInfo.ClockSerialNumber);
            Assert.Equal(213, objInfo.ClockSoftwareRevision);
            // Rule 36 is 10471680 = 10475040 - 2880, two days before Dec 1; rule 38 is 16 days
            // before, Nov 15; rule 37 is 12 days after, Dec 13, and the expected end dates are one
            // day before the next start.
            Assert.Equal(new DateTime(2026, 11, 29), objInfo.PayStartCurrent);
            Assert.Equal(new DateTime(2026, 12, 12), objInfo.PayEndCurrent);
            Assert.Equal(new DateTime(2026, 12, 13), objInfo.PayStartNext);
            Assert.Equal(new DateTime(2026, 11, 15), objInfo.PayStartLast);
            Assert.Equal(new DateTime(2026, 11, 28), objInfo.PayEndLast);
            Assert.True(objInfo.IsCustomizeInstalled);
            Assert.False(objInfo.IsVersion2);   // the clock has no row 198
            Assert.Equal(7, objInfo.ClockNumber);
            // Rules 20 and 21 hold 150 and 200, expected as 1.5 and 2.0.
            Assert.Equal(1.5, objInfo.OT1Multiplier);
            Assert.Equal(2.0, objInfo.OT2Multiplier);
            Assert.Equal(DayOfWeek.Monday, objInfo.WeekStart);
            // Rule 95 has one row, with intBelongsToID 2 and the value Forklift.
            Assert.Equal("Forklift", objInfo.GetEmployeeUserField(1, 2));
        }

        [Fact]
        public void SystemInformation_UserFieldOutOfRangeOrMissing_Throws()
        {
            ColoradoSystemInformation objInfo = ColoradoWebDownloader.Login(StartClock(), "admin", PASSWORD).GetSystemInformation();
            Assert.Throws<ArgumentException>(() => objInfo.GetEmployeeUserField(11, 2));
            // No rule row in the JSON answers (1, 1), and the test expects a
            // NullReferenceException rather than null.
            Assert.Throws<NullReferenceException>(() => objInfo.GetEmployeeUserField(1, 1));
        }

        [Fact]
        public void EmployeeList_GivesTheClocksRows()
        {
            DataTable dtEmployees = ColoradoWebDownloader.Login(StartClock(), "admin", PASSWORD).GetEmployeeList();
            Assert.Equal(2, dtEmployees.Rows.Count);
            // The second row is Ben: the quoted "Hale, Jr." keeps its comma, while the unquoted
            // true comes back as the string "true".
            Assert.Equal(2, dtEmployees.Rows[1]["employeeID"]);
            Assert.Equal("Hale, Jr.", dtEmployees.Rows[1]["lastName"]);     // a row that ends with an empty field
            Assert.Equal("true", dtEmployees.Rows[1]["active"]);
        }

        [Fact]
        public void EditEmployee_SetsTheFields()
        {
            ColoradoWebDownloader objDownloader = ColoradoWebDownloader.Login(StartClock(), "admin", PASSWORD);
            // The clock only sets fields the employee already has; "Marie" is expected to come
            // back as the middleName "M".
            Assert.True(objDownloader.EditEmployee(1, null, null, null, null, "Marie", "Ortega", null, null, null));

            DataRow objRow = objDownloader.GetEmployeeList().Rows[0];
            Assert.Equal("Ortega", objRow["lastName"]);
            Assert.Equal("M", objRow["middleName"]);
        }

        [Fact]
        public void EditEmployee_UnknownEmployeeOrLostSession_ReturnsFalse()
        {
            string strUrl = StartClock();
            ColoradoWebDownloader objDownloader = ColoradoWebDownloader.Login(strUrl, "admin", PASSWORD);
            // The clock answers ERROR for an employeeID it does not have, and EditEmployee turns
            // that into false.
            Assert.False(objDownloader.EditEmployee(99, null, null, null, null, null, "Nobody", null, null, null));

            // This login replaces the clock's session, so the older downloader's cookie is
            // redirected to the login page and its edit is expected to fail.
            ColoradoWebDownloader.Login(strUrl, "admin", PASSWORD);
            Assert.False(objDownloader.EditEmployee(1, null, null, null, null, null, "Ortega", null, null, null));
        }

        /// <summary>
        /// The timeout only applies because the test is async; Task.Run moves the blocking call off
        /// the test thread so that a hang ends as a timeout.
        /// </summary>
        [Fact(Timeout = 30000)]
        public async Task LostSession_LogsInAgainAndFetchesThePage()
        {
            string strUrl = StartClock();
            ColoradoWebDownloader objDownloader = ColoradoWebDownloader.Login(strUrl, "admin", PASSWORD);
            // Ends the first downloader's session; its GetEmployeeList is expected to log in again
            // on its own.
            ColoradoWebDownloader.Login(strUrl, "admin", PASSWORD);

            DataTable dtEmployees = await Task.Run(() => objDownloader.GetEmployeeList());
            Assert.Equal(2, dtEmployees.Rows.Count);
        }

        [Fact]
        public async Task LostSession_LoginRefused_Throws()
        {
            ColoradoWebDownloader objDownloader = ColoradoWebDownloader.Login(StartClock(), "admin", PASSWORD);
            // The new clock uses the same ports with another password and no session, so the
            // downloader's login with the old password is refused.
            await objClock.StopAsync();
            StartClock(password: "changed");
            Assert.Throws<InvalidLoginException>(() => objDownloader.GetEmployeeList());
        }
    }
}
