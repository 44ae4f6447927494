/*
 * Builds Basic credentials and fetches pages of records from the Carerix list API, returning them
 * as JSON tokens. GetApiDataBuilder composes the request URL from the resource name, the fields to
 * show and the paging values, then hands it to GetApiDataRequest. That method sends the request,
 * converts the XML reply to JSON and selects the records under the resource name. Failed requests
 * are retried after a 30-second pause. The retries are governed by two counters kept on the
 * instance across calls: one for failures in a row and one for all failures.
 */
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace BravaLor.Datasources.Carerix.RUS2015
{
    public class AuthenticationCarerix:LogBase
    {
        private const string apiEndpoint = "https://api.carerix.com/";

        private System.Diagnostics.Stopwatch stopWatchRequest2 = new System.Diagnostics.Stopwatch();
        private System.Diagnostics.Stopwatch stopWatchRequest3 = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// countErrors counts failures since the last success and is reset to 0 on each success,
        /// while totalErrors is never reset and grows for the life of this instance.
        /// </summary>
        private int countErrors;
        private int totalErrors;

        /// <summary>
        /// Joins the two values with a colon and Base64-encodes the UTF-8 bytes, e.g. "demo" and
        /// "abc" give "ZGVtbzphYmM="; the "Basic " prefix is added later in GetApiDataRequest.
        /// </summary>
        public string GetAuthenticationHeader(string systemName, string accessToken)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(systemName + ":" + accessToken));
        }

        public JToken GetApiDataBuilder(string endpointApiRequest, int startIndex, int maxResults, string authenticationHeader)
        {
            stopWatchRequest2.Start();
            if (string.IsNullOrEmpty(endpointApiRequest))
            {
                throw new ArgumentException("Invalid Resource");
            }

            UriBuilder Uri = new UriBuilder(apiEndpoint + endpointApiRequest + "/list?");
            Uri.Scheme = "https";
            Uri.Port = 443;

            System.Collections.Specialized.NameValueCollection QueryString = System.Web.HttpUtility.ParseQueryString(Uri.Query);
            // Companies have a single name field and people have first and last names, so the
            // fields requested depend on the resource; each "show" value asks for one field in the
            // reply.
            if (endpointApiRequest == "CRCompany")
            {
                QueryString.Add("show", "name");
            }
            else
            {
                QueryString.Add("show", "firstName");
                QueryString.Add("show", "lastName");
            }

            QueryString.Add("show", "phoneNumber");
            QueryString.Add("show", "phoneNumberBusiness");
            QueryString.Add("show", "mobileNumber");
            QueryString.Add("show", "mobileNumberBusiness");

            // The start parameter is left out for the first page (index 0); e.g. startIndex 1000
            // with maxResults 1000 adds start=1000&count=1000 and asks for the second page of
            // 1000.
            if (startIndex > 0)
            {
                QueryString["start"] = startIndex.ToString();
            }
            QueryString["count"] = maxResults.ToString();
            Uri.Query = QueryString.ToString();

            return GetApiDataRequest(Uri.Uri, authenticationHeader, endpointApiRequest);

        }
        private JToken GetApiDataRequest(Uri Uri, string authenticationHeader, string endpointApiRequest)
        {
            if (Uri == null)
            {
                throw new ArgumentNullException("Uri");
            }
            fireLog(DatasourceLogLevel.Debug, String.Format("Get: {0}", Uri));

            HttpWebRequest req = WebRequest.Create(Uri) as HttpWebRequest;
  
            // 600000 ms is ten minutes, applied both to getting the response and to reading its
            // stream.
            req.Timeout = 600000;
            req.ReadWriteTimeout = 600000;
            req.Headers.Add("Authorization", "Basic " + authenticationHeader);
            // The reply is requested as XML and converted to JSON below, so the record paths
            // follow the XML element names.
            req.Accept = "application/xml";
            stopWatchRequest2.Stop();
            stopWatchRequest2.Reset();

            try
            {
                stopWatchRequest2.Start();
                using (WebResponse response = req.GetResponse())
                {
                    stopWatchRequest2.Stop();
                    stopWatchRequest2.Reset();

                    fireLog(DatasourceLogLevel.Info, "Response Uri: " + response.ResponseUri);

                    stopWatchRequest2.Start();
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(sr.ReadToEnd());
                        string returnedJsonData = JsonConvert.SerializeXmlNode(doc);

                        fireLog(DatasourceLogLevel.Info, String.Format("Response from json API: {0}", returnedJsonData));
                        // The converted document nests records under "array" and then the resource
                        // name. A single record becomes an object rather than an array, and an
                        // empty list gives null.
                        JToken jToken = JToken.Parse(returnedJsonData).SelectToken("array." + endpointApiRequest);
                        stopWatchRequest2.Stop();
                        stopWatchRequest2.Reset();
                        // A success clears the run of failures, so the next failure again gets the
                        // full ten retries.
                        countErrors = 0;
                        return jToken;
                    }
                }

            }
            catch (WebException wex)
            {
                stopWatchRequest2.Stop();
                stopWatchRequest2.Reset();

                fireLog(DatasourceLogLevel.Error, String.Format("WebException: {0}", wex.Message));
                HttpWebResponse httpWebResponse = wex.Response as HttpWebResponse;
                if (httpWebResponse != null)
                {
                    fireLog(DatasourceLogLevel.Error, "HTTP Status Code: " + (int)httpWebResponse.StatusCode);
                    httpWebResponse.Close();
                }

                // Only WebException is retried; an XML parse error or any other exception passes
                // straight to the caller.
                totalErrors++;

                // Failures 1 to 10 in a row are retried and the 11th is thrown; separately, the
                // 120th failure over the instance's life is thrown however few came in a row.
                if (countErrors < 10 && totalErrors < 120)
                {
                    countErrors++;
                    Thread.Sleep(30000);
                    // The retry repeats the same URI, and its result or exception is passed back
                    // up through each earlier call.
                    return GetApiDataRequest(Uri, authenticationHeader, endpointApiRequest);
                }
                else
                {
                    throw wex;
                }
            }
        }
    }
}
