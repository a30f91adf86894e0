// A stand-in of the Colorado time clock's built-in web server, not the device itself.  It answers the requests that
// ObraTra.Colorado makes, on 127.0.0.1 only, from an in-memory state loaded from a JSON file.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ObraTra.Colorado.Stubs
{
    /// <summary>
    /// Stand-in time clock: logins with a session cookie, CSV exports, the timecard report and employee edits
    /// </summary>
    public sealed class ColoradoClock
    {
        private const string SESSION_COOKIE = "session";

        private JsonObject objState = null;
        private string strSession = null;
        private int iHttpsPort = 0;

        /// <summary>
        /// Starts the stand-in clock: dotnet run -- clock.json [HTTPPORT HTTPSPORT]
        /// </summary>
        public static void Main(string[] args)
        {
            int iHttpPort = args.Length > 2 ? int.Parse(args[1]) : 5080;
            int iHttpsPort = args.Length > 2 ? int.Parse(args[2]) : 5443;
            WebApplication app = Start(args[0], iHttpPort, iHttpsPort);
            Console.WriteLine("Stand-in Colorado clock on http://127.0.0.1:" + iHttpPort + " and https://127.0.0.1:" + iHttpsPort + "; Ctrl+C stops it");
            app.WaitForShutdown();
        }

        /// <summary>
        /// Loads the clock's state from a JSON file and starts answering on the loopback ports
        /// </summary>
        /// <param name="jsonPath">JSON file with username, password, defaultPassword, rules, employees and timecards</param>
        /// <param name="httpPort">Port of the http address</param>
        /// <param name="httpsPort">Port of the https address, with a self-signed certificate</param>
        /// <returns>The started web application; StopAsync stops the clock</returns>
        public static WebApplication Start(string jsonPath, int httpPort, int httpsPort)
        {
            ColoradoClock objClock = new ColoradoClock();
            objClock.objState = JsonNode.Parse(File.ReadAllText(jsonPath)).AsObject();
            objClock.iHttpsPort = httpsPort;

            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, httpPort);
                kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(CreateCertificate()));
            });
            WebApplication app = builder.Build();
            app.Run(objClock.Answer);
            app.StartAsync().Wait();
            return app;
        }

        /// <summary>
        /// Answers one request the way the clock does
        /// </summary>
        private async Task Answer(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            string strHere = request.Scheme + "://127.0.0.1:" + request.Host.Port;

            if (request.Path == "/login.html" && HttpMethods.IsPost(request.Method))
            {
                IFormCollection form = await request.ReadFormAsync();
                string strCookie = Guid.NewGuid().ToString("N");
                response.Cookies.Append(SESSION_COOKIE, strCookie);

                // The clock moves its login to https when RM_USE_SSL is set
                if (GetRuleValue(153) == "1" && !request.IsHttps)
                {
                    Redirect(response, "https://127.0.0.1:" + iHttpsPort + "/login.html");
                }
                else if (form["username"] == (string)objState["username"] && form["password"] == (string)objState["password"])
                {
                    // A new login ends the session before it
                    lock (this) strSession = strCookie;
                    Redirect(response, strHere + ((bool)objState["defaultPassword"] ? "/password.html" : "/index.html"));
                }
                else
                {
                    await WriteText(response, "text/html", "<html><body><form method=\"post\" action=\"/login.html\">Please log in</form></body></html>");
                }
                return;
            }

            string strResult = null;
            lock (this)
            {
                if (strSession == null || request.Cookies[SESSION_COOKIE] != strSession)
                {
                    Redirect(response, strHere + "/login.html");
                    return;
                }
                if (request.Path == "/export.html" && request.Query["type"] == "3") strResult = ToCsv(objState["rules"].AsArray().ToArray());
                else if (request.Path == "/export.html" && request.Query["type"] == "2") strResult = ToCsv(objState["employees"].AsArray().ToArray());
                else if (request.Path == "/report.html") strResult = GetTimeCardReport(request.Query["from"], request.Query["to"]);
            }

            if (request.Path == "/apiAccess/employee.html" && HttpMethods.IsPost(request.Method))
            {
                await WriteText(response, "text/plain", EditEmployee(await request.ReadFormAsync()) + "\r\n");
            }
            else if (request.Path == "/report.html" && strResult == null)
            {
                await WriteText(response, "text/html", "<html><body>No timecards were found in that range.</body></html>");
            }
            else if (strResult != null)
            {
                await WriteText(response, "text/csv", strResult);
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        /// <summary>
        /// The timecards whose in-date falls on a day from fromDate to toDate, both included, as CSV; null when there are none
        /// </summary>
        private string GetTimeCardReport(string fromDate, string toDate)
        {
            DateTime dtFrom = DateTime.ParseExact(fromDate, "MM/dd/yy", CultureInfo.InvariantCulture);
            DateTime dtTo = DateTime.ParseExact(toDate, "MM/dd/yy", CultureInfo.InvariantCulture);
            JsonNode[] arrRows = objState["timecards"].AsArray().Where(row =>
            {
                DateTime dtIn = new DateTime(2007, 1, 1).AddMinutes((int)row["intInDate"]).Date;
                return dtIn >= dtFrom && dtIn <= dtTo;
            }).ToArray();
            return arrRows.Length == 0 ? null : ToCsv(arrRows);
        }

        /// <summary>
        /// Sets the given fields of one employee
        /// </summary>
        /// <returns>SUCCESS, or ERROR for an unknown employeeID</returns>
        private string EditEmployee(IFormCollection form)
        {
            lock (this)
            {
                JsonObject objEmployee = (JsonObject)objState["employees"].AsArray().FirstOrDefault(row => row["employeeID"].ToString() == form["employeeID"]);
                if (objEmployee == null) return "ERROR";

                foreach (string strField in form.Keys.Where(key => key != "employeeID" && objEmployee.ContainsKey(key)))
                {
                    // A number stays a number
                    string strValue = form[strField];
                    decimal decValue;
                    if (objEmployee[strField].GetValueKind() == JsonValueKind.Number && decimal.TryParse(strValue, NumberStyles.Number, CultureInfo.InvariantCulture, out decValue)) objEmployee[strField] = decValue;
                    else objEmployee[strField] = strValue;
                }
                return "SUCCESS";
            }
        }

        /// <summary>
        /// The value of a system rule, or null when the clock has none
        /// </summary>
        private string GetRuleValue(int ruleMapID)
        {
            lock (this)
            {
                JsonNode objRule = objState["rules"].AsArray().FirstOrDefault(row => (int)row["intRuleMapsID"] == ruleMapID && (int)row["intBelongsToID"] == 0);
                return objRule == null ? null : (string)objRule["varRuleValue"];
            }
        }

        /// <summary>
        /// Writes rows as the clock's CSV: a header line, strings in double quotes, numbers and booleans as the file wrote them, null as an empty field, CRLF line ends
        /// </summary>
        private static string ToCsv(JsonNode[] rows)
        {
            if (rows.Length == 0) return string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Join(",", rows[0].AsObject().Select(column => column.Key)) + "\r\n");
            foreach (JsonNode objRow in rows)
            {
                sb.Append(string.Join(",", objRow.AsObject().Select(column => column.Value?.GetValueKind() == JsonValueKind.String
                    ? "\"" + ((string)column.Value).Replace("\"", "\"\"") + "\""
                    : column.Value?.ToJsonString())) + "\r\n");
            }
            return sb.ToString();
        }

        private static void Redirect(HttpResponse response, string location)
        {
            response.StatusCode = 301;
            response.Headers.Location = location;
        }

        private static async Task WriteText(HttpResponse response, string contentType, string body)
        {
            response.ContentType = contentType;
            await response.WriteAsync(body);
        }

        /// <summary>
        /// A self-signed certificate made at start; the real clock's certificate is not trusted either
        /// </summary>
        private static X509Certificate2 CreateCertificate()
        {
            using (RSA objKey = RSA.Create(2048))
            {
                CertificateRequest objRequest = new CertificateRequest("CN=127.0.0.1", objKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 objCertificate = objRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(objCertificate.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}
