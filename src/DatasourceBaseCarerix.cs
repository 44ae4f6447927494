using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace BravaLor.Datasources.Carerix.RUS2015
{
    /// <summary>
    /// Runs the paging state machine for every enabled endpoint in turn and buffers records between
    /// the core's read calls.
    /// </summary>
    public abstract class DatasourceBaseCarerix : DatasourceBase
    {
        protected List<JToken> endpointData;
        protected List<PhoneRecords> filledPhoneRecords;

        protected CarerixSettings settings;
        protected CarerixEndpoint endpoint;
        protected List<CarerixEndpoint> endpoints;
        protected IEnumerator<CarerixEndpoint> endpointEnumerator;
        protected Boolean endpointsDone;
        protected int endpointProgress;
        protected int? endpointTotalRecords;
        protected int allendpointprogress;
        protected int? totalRecords;
        protected Boolean finishedDownloading;
        protected Boolean finishedReadingEndpoint;
        private int totalRecordsCounted;
        public int totalRecordsAdded;
        private int counting;
        protected int startIndex;
        protected int progress;

        private Stopwatch stopWatchRequest = new Stopwatch();
        private Stopwatch stopWatchProcessRequest = new Stopwatch();

        /// <summary>
        /// Initializes a new instance of the <see cref="DatasourceBaseCarerix" /> class.
        /// </summary>
        protected DatasourceBaseCarerix()
        {
            endpoints = new List<CarerixEndpoint>();
        }

        protected IEnumerable<CarerixEndpoint> Endpoints
        {
            get
            {
                return endpoints;
            }
        }



        /// <summary>
        /// Initializes the specific datasource.
        /// </summary>
        /// <param name="settings">The settings.</param>
        protected abstract CarerixSettings InitSpecificDatasource(CarerixSettings settings);

        /// <summary>
        /// Adds the enabled endpoints to the list of endpoints.
        /// </summary>
        /// <param name="settings">The settings.</param>
        protected abstract void addEndpoints(CarerixSettings settings);

        /// <summary>
        /// Gets the RequestSizeLimit of the specific datasource.
        /// </summary>
        /// <value>
        /// The maximum number of records per request.
        /// </value>
        /// 
        public abstract int RequestSizeLimit { get; }

        /// <summary>
        /// Gets the data for this subquery.
        /// </summary>
        /// <param name="maxResultsDatasourceSpecific">RequestSizeLimit.</param>
        /// <param name="authenticationHeader">The authentication header so the user/employeer/company authentication will be known.</param>
        protected abstract JToken GetApiData(string endPointApiRequest, int startIndex, int maxResultsDatasourceSpecific, string authenticationHeader);

        /// <summary>
        /// Fills the PopUp records from the phoneRecordData.
        /// </summary>
        /// <param name="data">The phone record data.</param>
        protected abstract List<PhoneRecords> FillPhoneRecords(IEnumerable<JToken> data);


        /// <summary>
        /// CRM or Datasource specific Method that returns the total number of records, -1 when unknown
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            // Always reports the total as unknown, because the list API is read without asking for
            // a count.
            return -1;
        }

        /// <summary>
        /// CRM or Datasource specific Method to prepare a Preview of data to be shown on the BravaLor cOnfiguration console
        /// </summary>
        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            DatasourcePrepareForRead();
        }

        /// <summary>
        /// CRM or Datasource specific Method for clean up
        /// </summary>
        protected override void DatasourceFinalize()
        {
            filledPhoneRecords = null;
        }

        /// <summary>
        /// CRM or Datasource specific Method to initialize Datasource with Settings
        /// </summary>
        /// <returns>
        /// JSON string with Parsed Settings
        /// </returns>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            settings = JsonConvert.DeserializeObject<CarerixSettings>(JsonDatasourceSettings);

            // Must run before the null check below, and it throws on null settings itself, so that
            // check does not catch deserialised null settings first.
            InitSpecificDatasource(settings);

            if (settings == null)
            {
                throw new ArgumentNullException("Missing settings");
            }

            // Progress events from paging are relayed as overall progress across endpoints.
            OnEndpointProgressInfo += SpecificDatasource_OnEndpointProgressInfo;

            fireLog(DatasourceLogLevel.Trace, String.Format("Processed settings: \"{0}\"", settings));

            return JsonConvert.SerializeObject(settings);
        }

        /// <summary>
        /// CRM or Datasource specific Method to prepare data for the reading process after execution of DatasourceInitialize()
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            addEndpoints(settings);

            filledPhoneRecords = new List<PhoneRecords>();
            allendpointprogress = 0;
            totalRecords = 0;
            endpointProgress = 0;
            endpointTotalRecords = 0;
            endpointsDone = false;
            endpointEnumerator = Endpoints.GetEnumerator();
            // Moves to the first endpoint, which addEndpoints guarantees exists, because it
            // enables users when nothing is enabled.
            endpointEnumerator.MoveNext();
            InitializeEndpoint(endpointEnumerator.Current);
        }

        /// <summary>
        /// BravaLor Core will call this method repeatedly until the datasource sets the Protected Member "FinishedReading" to "true".
        /// </summary>
        /// <param name="requestSizeDatasourceBase">The maximum records that RequestSizeLimit should return.</param>
        protected override IEnumerable<object> DatasourceReadNextData(int requestSizeDatasourceBase)
        {
            // Keeps fetching until a full batch is buffered or every endpoint is exhausted;
            // FillPhoneRecords appends straight to filledPhoneRecords.
            while (filledPhoneRecords.Count < requestSizeDatasourceBase & !endpointsDone)
            {
                stopWatchRequest.Start();
                IEnumerable<JToken> jTokens = GetDataPortion(requestSizeDatasourceBase);
                stopWatchRequest.Stop();
                stopWatchProcessRequest.Start();
                if (jTokens != null)
                {
                    FillPhoneRecords(jTokens);
                }

                // Moves on to the next endpoint only once the current one has been downloaded and
                // handed out in full.
                if (FinishedReadingEndpoint)
                {
                    if (endpointEnumerator.MoveNext())
                    {
                        InitializeEndpoint(endpointEnumerator.Current);
                    }
                    else
                    {
                        endpointsDone = true;
                    }
                }

                stopWatchProcessRequest.Stop();
                stopWatchRequest.Reset();
                stopWatchProcessRequest.Reset();
            }

            int bufferedRecords = filledPhoneRecords.Count;
            int recordsToReturn = requestSizeDatasourceBase;
            // Signals completion only on the last call, after the final partial or empty batch has
            // been returned.
            if (bufferedRecords <= requestSizeDatasourceBase)
            {
                recordsToReturn = bufferedRecords;
                if (endpointsDone)
                {
                    FinishedReading = true;
                }
            }

            // Hands out at most the requested count and keeps the rest buffered for the next call.
            // For example, 1200 buffered with 1000 requested returns 1000 and leaves 200.
            List<PhoneRecords> Finishedlist = filledPhoneRecords.GetRange(0, recordsToReturn);
            filledPhoneRecords.RemoveRange(0, recordsToReturn);

            return Finishedlist;

        }


        /// <summary>
        /// Gets the data from the right endpoint and returns it.
        /// </summary>
        private IEnumerable<JToken> GetDataPortion(int requestSizeDatasourceBase)
        {
            int requestSizeDatasourceSpecific;
            // Caps the page size at the datasource limit, for example a request of 5000 with a
            // limit of 1000 uses 1000.
            if (requestSizeDatasourceBase > RequestSizeLimit)
            {
                requestSizeDatasourceSpecific = RequestSizeLimit;
            }
            else
            {
                requestSizeDatasourceSpecific = requestSizeDatasourceBase;
            }
            // Pages until enough raw records are buffered; a short page means the endpoint has no
            // more data.
            while (endpointData.Count < requestSizeDatasourceSpecific && !finishedDownloading)
            {
                JToken token = GetApiData(endpoint.ApiRequest, startIndex, requestSizeDatasourceSpecific, settings.AuthenticationHeader);
                // A lone record object is a page of one; null ends downloading for this endpoint.
                if (token != null && token.Type == JTokenType.Object)
                {
                    token = new JArray(token);
                }
                if (token != null && token.Type == JTokenType.Array)
                {
                    IEnumerable<JToken> data = token;
                    totalRecordsCounted += data.Count();
                    endpointData.AddRange(data);
                    if (data.Count() < requestSizeDatasourceSpecific)
                    {
                        finishedDownloading = true;
                    }
                    else
                    {
                        // Advances only after a full page, so the next request starts where this
                        // one ended.
                        startIndex = startIndex + requestSizeDatasourceSpecific;
                    }
                    progress += data.Count();
                    fireDatasourceEndpointProgressInfo(progress, null);

                }
                else
                {
                    finishedDownloading = true;
                }
                // Waits half a second between page requests to limit the load on the API.
                Thread.Sleep(500);
            }

            int bufferedRecords = endpointData.Count;
            int recordsToReturn = requestSizeDatasourceBase;
            // The endpoint counts as finished only when downloading has stopped and the buffer
            // fits in this return.
            if (bufferedRecords <= requestSizeDatasourceBase)
            {
                recordsToReturn = bufferedRecords;
                if (finishedDownloading)
                {
                    finishedReadingEndpoint = true;
                }
            }

            List<JToken> Finishedlist = endpointData.GetRange(0, recordsToReturn);
            endpointData.RemoveRange(0, recordsToReturn);

            return Finishedlist;
        }

        protected Boolean FinishedReadingEndpoint
        {
            get
            {
                return finishedReadingEndpoint;
            }
        }

        /// <summary>
        /// Creates the fields this datasource delivers
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            // These identifiers must match the PhoneRecords property names that are returned as
            // row objects.
            String IdentifierField = "Identifier";
            String NameField = "DisplayName";
            String PhoneField = "PhoneNumber";
            String PhoneLabelField = "PhoneLabel";
            String PopUpUriField = "PopUpUri";
            String Type = "Type";

            return new List<DatasourceField>() { 
            new DatasourceField() {Identifier=IdentifierField, FieldLabel=IdentifierField, FieldType=DatasourceFieldType.String},
            new DatasourceField() {Identifier=NameField, FieldLabel=NameField, FieldType=DatasourceFieldType.StringFromExpression},
            new DatasourceField() {Identifier=PhoneField, FieldLabel=PhoneField, FieldType=DatasourceFieldType.Phone},
            new DatasourceField() {Identifier=PhoneLabelField, FieldLabel=PhoneLabelField, FieldType=DatasourceFieldType.String},
            new DatasourceField() {Identifier=PopUpUriField, FieldLabel=PopUpUriField, FieldType=DatasourceFieldType.Hyperlink},
            new DatasourceField() {Identifier=Type, FieldLabel=Type, FieldType=DatasourceFieldType.String}
            };
        }

        protected class PhoneRecords
        {
            public string Identifier { get; set; }
            public string PhoneLabel { get; set; }
            public string PhoneNumber { get; set; }
            public string DisplayName { get; set; }
            public string PopUpUri { get; set; }
            public string Type { get; set; }

        }

        protected void SpecificDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            endpointProgress = e.Progress;
            endpointTotalRecords = e.TotalRecords;
            // Overall progress is the sum of the finished endpoints plus the current endpoint's
            // count.
            fireProgressInfo(String.Format("Reading Data from {0}", endpointEnumerator.Current.Name), allendpointprogress + endpointProgress, null);
        }

        protected void InitializeEndpoint(CarerixEndpoint Endpoint)
        {
            fireLog(DatasourceLogLevel.Trace, String.Format("Read data from Endpoint \"{0}\"", Endpoint.Name));
            this.endpoint = Endpoint;
            this.endpointData = new List<JToken>();
            // Each endpoint pages from offset 0 with an empty buffer. The previous endpoint's
            // progress is added to the running total before the new endpoint reports.
            this.startIndex = 0;
            this.progress = 0;
            this.finishedReadingEndpoint = false;
            this.finishedDownloading = false;
            this.allendpointprogress = this.allendpointprogress + endpointProgress;
            this.totalRecords = this.totalRecords + endpointTotalRecords;

        }

    }
}
