using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Data;


namespace ObraTra.Colorado
{
    /// <summary>
    /// Entry point into the downloader
    /// </summary>
    public sealed class ColoradoWebDownloader
    {
        // The mozilla compatible user agent string
        private const string USER_AGENT = "Mozilla/5.0 (ObraTra Downloader)";

        // Ignore SSL Certificates
        // Normal security can't be implemented on the Colorado.  It has a fixed and unchangeable certificate
        // See http://support.microsoft.com/kb/843284 for more information
        private static System.Net.Security.RemoteCertificateValidationCallback callback = new System.Net.Security.RemoteCertificateValidationCallback(AcceptAllCertificates);

        /// <summary>
        /// Holds the session cookie. Login replaces it on every attempt, and SetupRequest attaches
        /// it to each request, so anything sent after a login carries the new session.
        /// </summary>
        private CookieContainer objCookieContainer = null;
        private string strUserName = string.Empty;
        private string strPassword = string.Empty;
        private Uri objClockURI = null;

        /// <summary>
        /// Private constructor; instances are created through the static Login method
        /// </summary>
        /// <param name="clockUri">The uri to the time clock</param>
        /// <param name="userName">Username uses to connect to the website</param>
        /// <param name="passWord">Password associated with the username</param>
        private ColoradoWebDownloader(Uri clockUri, string userName, string passWord)
        {
            // Only scheme, host and port are kept. Every page is later addressed by absolute path,
            // so any path in clockUri is dropped.
            objClockURI = new Uri(clockUri.GetLeftPart(UriPartial.Authority));
            strUserName = userName;
            strPassword = passWord;
        }

        /// <summary>
        /// Logs into the Time clock
        /// </summary>
        /// <returns>True if needed to login and the login is successful.  False if it was already logged in or if it can't login for some reason.</returns>
        private bool Login()
        {
            // Runs again only when the login is redirected to a different scheme, for example http
            // to https. Every other outcome leaves the loop on the first pass.
            do
            {
                //Build the URI to get the login page
                UriBuilder ub = new UriBuilder(objClockURI);
                ub.Path = "/login.html";

                // Create the web request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ub.Uri);
                // This must be created before SetupRequest, which reads this field; otherwise the
                // request would carry the previous container and its old cookies. Each attempt
                // starts with no cookies.
                objCookieContainer = new CookieContainer();

                // Setup request to be a POST request to log in
                SetupRequest(request);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";

                //Create the content to POST to the website
                string postContent;
                // Both credentials are escaped so that an & or = in them cannot split the form
                // fields. Escaped text is pure ASCII, so postContent.Length equals the number of
                // bytes written below.
                postContent = "username=" + Uri.EscapeDataString(strUserName) + "&password=" + Uri.EscapeDataString(strPassword) + "&buttonClicked=Submit&url=";

                //Setup the request
                request.ContentLength = postContent.Length;
                // Not following redirects keeps the 301 and its Set-Cookie on this response. The
                // cookie check and the Location tests below depend on seeing them.
                request.AllowAutoRedirect = false;
                Stream postStream = request.GetRequestStream();

                //Post the login information
                postStream.Write(System.Text.Encoding.ASCII.GetBytes(postContent), 0, postContent.Length);
                postStream.Close();

                // Get the response
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // Cookie should be setup
                if( objCookieContainer.Count == 0 )
                {
                    // This is checked before the body is read. An answer without any cookie fails
                    // even when the status is OK.
                    throw new NoCookieException("Didn't get a cookie, need a cookie, COOOOOOOOOKIEEEEEEEE");
                }

                // Get the response body
                Stream responseStream = response.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream);
                // The text is not used. Closing the reader also closes the response stream.
                string rawBody = streamReader.ReadToEnd();
                streamReader.Close();

                // The login page came back, so return false
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // A 200 means the login form was served again instead of a redirect. The
                    // static Login turns this into a null result.
                    return false;
                }

                // Redirected because of an error, server moved or some other reason
                if (response.StatusCode == HttpStatusCode.MovedPermanently)
                {
                    // The default password still has to be changed
                    if (response.Headers["Location"].Contains("password.html")) throw new NeedToSetPasswordException();

                    //Check to see if server moved somewhere else and allow to go through it again
                    UriBuilder ubLocation = new UriBuilder(response.Headers["Location"]);
                    // Only a scheme change triggers another attempt. Host and port come from
                    // Location, and path, query, fragment and user info are cleared, so
                    // objClockURI stays authority-only as the constructor left it.
                    if (objClockURI.Scheme != ubLocation.Scheme)
                    {
                        // Scheme change, change the URL and try again
                        ubLocation.Path = "";
                        ubLocation.Fragment = "";
                        ubLocation.Password = "";
                        ubLocation.UserName = "";
                        ubLocation.Query = "";
                        objClockURI = ubLocation.Uri;
                        continue;   // Goto next iteration of Login() loop
                    }
                }

                // No further login attempt is needed
                break;

            } while (true);

            // Reached after a same-scheme 301 or any other status that GetResponse did not throw
            // for. Status codes of 400 and above surface as WebException from GetResponse instead.
            return true;
        }

        /// <summary>
        /// Setup any web request information that needs to be shared between requests
        /// This includes settings the user agent for the downloader, setting the cookie container and accepting the clock's certificate.
        /// </summary>
        /// <param name="request">The web request to setup for the cookie container</param>
        private void SetupRequest(HttpWebRequest request)
        {
            // Sharing the container set by Login is what carries the session to every later
            // request.
            request.CookieContainer = objCookieContainer;
            request.UserAgent = USER_AGENT;
            request.ServerCertificateValidationCallback = callback;    // only the clock's requests, not every request of the process
        }

        /// <summary>
        /// Get the timecards from the clock from the startDate to the endDate
        /// </summary>
        /// <param name="startDate">The earliest timecard to download</param>
        /// <param name="endDate">The latest timecard to download</param>
        /// <returns>A datatable of the timecard columns and values</returns>
        public DataTable GetTimeCardExportDataTable(DateTime startDate, DateTime endDate)
        {
            Stream xfer = GetTimeCardExport(startDate, endDate);
            DataTable dt = CSVFile.StreamToDataTable(xfer);
            xfer.Close();
            dt = CSVFile.ConvertDataTableToTimeCard(dt);

            return dt;
        }

        /// <summary>
        /// Get the timecards from the clock from the startDate to the endDate
        /// </summary>
        /// <param name="startDate">The earliest timecard to download</param>
        /// <param name="endDate">The latest timecard to download</param>
        /// <returns>A stream provided from the Time Clock</returns>
        /// <remarks>Use the CSVFile class to parse the stream</remarks>
        public Stream GetTimeCardExport(DateTime startDate, DateTime endDate)
        {
            //Build the timecard URI
            UriBuilder url = new UriBuilder(objClockURI);
            url.Path = "/report.html";
            // Dates use the invariant culture so "/" stays a slash rather than the local date
            // separator: 2007-03-05 is sent as 03/05/07. Only the day is sent; the time of day is
            // dropped. A text/html answer is taken to mean no timecards.
            url.Query = "rt=2&type=7&from=" + startDate.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture) + "&to=" + endDate.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture) + "&eid=0&reid=0&export=1";

            // Download the timecards
            HttpWebResponse response = GetTimeClockResponse(url.Uri);

            //Verify the response is valid
            if (response.ContentType == "text/html")
            {
                // Bogus response, no data found
                throw new NoDataFoundException("No Data Found");
            }

            // Everything is ok, return the data
            return response.GetResponseStream();
        }

        /// <summary>
        /// Gets a response from the time clock for a particular URI
        /// </summary>
        /// <param name="uri">URI requested for the GET</param>
        /// <returns>The HttpWebResponse from the time clock</returns>
        /// <remarks>If this function returns, then the response is the response of the data item requested URI.  If the login is needed and
        /// unsuccessful, the function will throw the InvalidLoginException function.</remarks>
        private HttpWebResponse GetTimeClockResponse(Uri uri)
        {
            // Create the request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Exports can take long, so the request timeout is infinite. GetTimeClockResponse
            // copies this timeout to every resent request.
            request.Timeout = System.Threading.Timeout.Infinite;
            return GetTimeClockResponse(request);
        }


        /// <summary>
        /// Gets a response from the time clock for a particular request
        /// </summary>
        /// <param name="request">Request to execute for get</param>
        /// <returns>The HttpWebResponse from the time clock</returns>
        /// <remarks>If this function returns, then the response is the response of the data item requested URI.  If the login is needed and
        /// unsuccessful, the function will throw the InvalidLoginException function.</remarks>
        private HttpWebResponse GetTimeClockResponse(HttpWebRequest request)
        {
            // Stays null on the first pass, so the first request is sent as given.
            HttpWebResponse response = null;
            do
            {
                // An answered request is never sent again, so each refetch sends a new request for the same URI
                if (response != null)
                {
                    // Each superseded response is closed before the new request goes out.
                    response.Close();
                    HttpWebRequest objNextRequest = (HttpWebRequest)WebRequest.Create(request.RequestUri);
                    // Only the URI and Timeout carry over. The method stays the default GET, and
                    // the cookie container, user agent and certificate callback are set again by
                    // SetupRequest.
                    objNextRequest.Timeout = request.Timeout;
                    request = objNextRequest;
                }

                //Setup the request and get the response 
                SetupRequest(request);
                // The login redirect must reach RefetchPageNeeded rather than being followed.
                request.AllowAutoRedirect = false;
                response = (HttpWebResponse)request.GetResponse();
            } while (RefetchPageNeeded(response));

            return response;
        }

        /// <summary>
        /// Checks the response and logs in again if needed, then returns true if another request needs to be made
        /// </summary>
        /// <param name="response">HTTP Response from last request made</param>
        /// <returns>True if another request of the timeclock is needed, false otherwise</returns>
        private bool RefetchPageNeeded(HttpWebResponse response)
        {
            // Only a 301 to the login page starts a new login. Location is upper-cased so the path
            // matches in any letter case. Any other redirect goes back to the caller unchanged.
            if (response.StatusCode == HttpStatusCode.MovedPermanently)
            {
                // Redirected because login is needed
                if (response.Headers["Location"].ToUpper().Contains("/LOGIN.HTML"))
                {
                    // Logging in was successful
                    if (this.Login())
                    {
                        // The caller then resends the original request, now carrying the new
                        // session cookie.
                        return true;
                    }

                    // If we got to here, then we weren't able to log in successfully
                    throw new InvalidLoginException();
                }
            }

            // No refetch is needed, this response is valid
            return false;
        }

        /// <summary>
        /// Get the system information from the Time Clock
        /// </summary>
        /// <returns>ColoradoSystemInformation</returns>
        public ColoradoSystemInformation GetSystemInformation()
        {
            // The ColoradoSystemInformation constructor adds a RuleMapName column to this table.
            Stream xfer = GetSystemDataStream();
            DataTable dt = CSVFile.StreamToDataTable(xfer);
            xfer.Close();

            // Create the object from the datafile
            return new ColoradoSystemInformation(dt);
        }

        /// <summary>
        /// Get Employee List from the time clock
        /// </summary>
        /// <returns>DataTable with employees</returns>
        public DataTable GetEmployeeList()
        {
            Stream xfer = GetEmployeeListStream();
            DataTable dt = CSVFile.StreamToDataTable(xfer);
            xfer.Close();

            return dt;
        }


        /// <summary>
        /// Gets the Rule Map stream
        /// </summary>
        /// <returns></returns>
        private Stream GetSystemDataStream()
        {
            // Build the URI
            UriBuilder url = new UriBuilder(objClockURI);
            url.Path = "/export.html";
            url.Query = "type=3";

            // Download the system data
            HttpWebResponse response = GetTimeClockResponse(url.Uri);

            //Verify the response is valid
            if (response.ContentType == "text/html")
            {
                // Bogus response, no data found
                throw new NoDataFoundException("No Data Found");
            }

            // Everything is ok, return the data
            return response.GetResponseStream();
        }

        /// <summary>
        /// Gets the employee list from the TimeClock
        /// </summary>
        /// <returns></returns>
        private Stream GetEmployeeListStream()
        {
            // Build the URI
            UriBuilder url = new UriBuilder(objClockURI);
            url.Path = "/export.html";
            url.Query = "type=2";

            // Download the employee list
            HttpWebResponse response = GetTimeClockResponse(url.Uri);

            //Verify the response is valid
            if (response.ContentType == "text/html")
            {
                // Bogus response, no data found
                throw new NoDataFoundException("No Data Found");
            }

            // Everything is ok, return the data
            return response.GetResponseStream();
        }

        /// <summary>
        /// Provide the object to the Download functionality needs.  This includes the userName, password and the URL of the
        /// time clock.
        /// </summary>
        /// <param name="url">URL is the link to the time clock.  Use https in the link, if avaiable since the connection doesn't need to preprocess itself to get the correct transfers</param>
        /// <param name="username">Username to log in with</param>
        /// <param name="password">password corresponding to the username provided</param>
        /// <returns>A downloader that can be used to download timecards from the data</returns>
        public static ColoradoWebDownloader Login(string url, string username, string password)
        {
            // Check the url that it starts with http
            UriBuilder bld = new UriBuilder(url);
            // UriBuilder assumes http when the text has no scheme, so a bare host name passes this
            // check. Scheme names come back lower-case.
            if (bld.Scheme != "http" && bld.Scheme != "https")
            {
                throw new InvalidProtocolException("Cannot use " + bld.Scheme + " as a protocol.");
            }

            Uri objUri = bld.Uri;
            objUri = new Uri(objUri.GetLeftPart(UriPartial.Authority));
            // Logs in right away. A login that gets the login form back yields null here, while
            // other failures throw.
            ColoradoWebDownloader td = new ColoradoWebDownloader(objUri, username, password);

            // Login failed to timeclock
            if (!td.Login()) return null;

            return td;
        }

        /// <summary>
        /// Edit an employee on the time clock
        /// </summary>
        /// <param name="employeeID">Employee ID to edit</param>
        /// <param name="visibleID">VisiblID to assign to the employee.  Null if no assignment is to be made</param>
        /// <param name="address">Address to assign to the employee.  Null if no assignment is to be made</param>
        /// <param name="displayAs">Name to display on TimeClock's home, punch and attendance screens. Null if no assignment is to be made</param>
        /// <param name="firstName">Firstname of employee.  Null if no assignment is to be made</param>
        /// <param name="middleName">Middlename of employee.  Null if no assignment is to be made</param>
        /// <param name="lastName">Lastname of employee.  Null if no assignment is to be made</param>
        /// <param name="active">True or false flag of whether the employee can punch on the Time Clock</param>
        /// <param name="edited">True or false flag of whether the employee data has been modified</param>
        /// <param name="partnerKey">Partner key assigned to the employee.  Null if no assignment is to be made</param>
        /// <returns>True on successful update of employee, false on failure</returns>
        /// <remarks>Only the employeeID is needed.  Additional values can be assigned by providing a value for that pram.  Current values
        /// are not overwritten.  To set variables back to normal on the time clock, provide String.Empty for the strings and null for the bools.</remarks>
        public bool EditEmployee(int employeeID, string visibleID, string address, string displayAs,
            string firstName, string middleName, string lastName, object active, object edited, string partnerKey)
        {
            // Anything that is not a boxed bool, including 1 or "true", counts as not given and
            // leaves the clock's value unchanged.
            if (!(active is bool)) active = null;
            if (!(edited is bool)) edited = null;

            //Build the employee URI
            UriBuilder url = new UriBuilder(objClockURI);
            url.Path = "/apiAccess/employee.html";

            // Create the web request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.Uri);

            // Setup request to be a POST request to edit the employee
            SetupRequest(request);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            //Create the content to POST to the website
            StringBuilder sb = new StringBuilder();
            // Only non-null fields are sent. String.Empty still sends the field with an empty
            // value, which is how the remarks say to reset it.
            sb.Append("employeeID=" + employeeID.ToString());
            if (visibleID != null) sb.Append("&visibleID=" + Uri.EscapeDataString(visibleID));
            if (address != null) sb.Append("&address=" + Uri.EscapeDataString(address));
            if (displayAs != null) sb.Append("&displayAs=" + Uri.EscapeDataString(displayAs));
            if (firstName != null) sb.Append("&firstName=" + Uri.EscapeDataString(firstName));
            if (middleName != null)
            {
                string subMiddleName = middleName;
                // Only the first character is sent: "Anne" becomes "A".
                if (subMiddleName.Length > 1) subMiddleName = subMiddleName.Substring(0, 1);
                sb.Append("&middleName=" + Uri.EscapeDataString(subMiddleName));
            }
            if (lastName != null) sb.Append("&lastName=" + Uri.EscapeDataString(lastName));
            if (active != null) sb.Append("&active=" + ((bool)active ? "1" : "0"));
            if (edited != null) sb.Append("&edited=" + ((bool)edited ? "1" : "0"));
            if (partnerKey != null) sb.Append("&partnerKey=" + Uri.EscapeDataString(partnerKey));

            //Setup the request
            request.ContentLength = Encoding.ASCII.GetByteCount(sb.ToString());
            // As in Login, the redirect must be seen rather than followed. Any Location header
            // means the edit was not made.
            request.AllowAutoRedirect = false;
            Stream postStream = request.GetRequestStream();

            //Post the employee information
            postStream.Write(Encoding.ASCII.GetBytes(sb.ToString()), 0, Encoding.ASCII.GetByteCount(sb.ToString()));
            // The escaped form text is ASCII, so its character count and its byte count agree.
            postStream.Close();

            // Get the response
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            // Redirected, so the update was not made
            if (response.Headers["Location"] != null) return false;

            // Read in the body
            StreamReader sr = new StreamReader(response.GetResponseStream());
            // Only the first line counts. "SUCCESS" and "ERROR" are compared case-sensitively;
            // anything else, including an empty body, throws below.
            string strResult = sr.ReadLine();
            sr.Close();
            if (strResult == "SUCCESS")
            {
                return true;
            }
            else if (strResult == "ERROR")
            {
                return false;
            }
            else
            {
                throw new GenericDownloaderException("Response from the Time Clock was: " + strResult);
            }
        }

        /// <summary>
        /// Accept any certificate passed.  Trying to resolve cross certificate problem.  Some people have issues with their
        /// time clocks having trouble with the https certificates.  Will likely need to catch more errors to accurate the
        /// reporting.
        /// </summary>
        /// <param name="sender">Do nothing with sender, since we are accepting all certificates</param>
        /// <param name="certificate">Do nothing with certificate, since we are accepting all certificates</param>
        /// <param name="chain">Do nothing with chain, since we are accepting all certificates</param>
        /// <param name="sslPolicyErrors">Do nothing with sslpolicyerrors, since we are accepting all certificates</param>
        /// <returns>True is always returned</returns>
        private static bool AcceptAllCertificates(object sender,
                                          System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                                          System.Security.Cryptography.X509Certificates.X509Chain chain,
                                          System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Returns true whatever sslPolicyErrors reports.
            return true;
        }

    }

    /// <summary>
    /// The constructors are internal, so only this library raises these exceptions. Callers can
    /// catch them but not create them.
    /// </summary>
    public class NoCookieException : System.Exception
    {
        internal NoCookieException() : base() { }
        internal NoCookieException(string message) : base(message) { }
    }
    public class InvalidProtocolException : System.Exception
    {
        internal InvalidProtocolException() : base() { }
        internal InvalidProtocolException(string message) : base(message) { }
    }
    public class NoDataFoundException : System.Exception
    {
        internal NoDataFoundException() : base() { }
        internal NoDataFoundException(string message) : base(message) { }
    }
    public class InvalidLoginException : System.Exception
    {
        internal InvalidLoginException() : base() { }
        internal InvalidLoginException(string message) : base(message) { }
    }
    public class NeedToSetPasswordException : System.Exception
    {
        /// <summary>
        /// Raised from Login when the login redirect points at password.html.
        /// </summary>
        internal NeedToSetPasswordException() : base("The default password is being used on the time clock.  Please log in to the clock using a web browser to set the password.") { }
    }
    public class GenericDownloaderException : System.Exception
    {
        internal GenericDownloaderException() : base() { }
        internal GenericDownloaderException(string message) : base(message) { }
    }
}
