/*
 * Supplies the Carerix-specific steps to the base reader. These steps check the settings and build
 * the authentication header, choose which resources to read, fetch pages, and turn each record
 * into one phone entry per filled phone field. The base class calls InitSpecificDatasource while
 * initializing and addEndpoints while preparing to read. It then calls GetApiData and
 * FillPhoneRecords repeatedly as it walks the endpoints in list order. FillPhoneRecords reads the
 * current endpoint from the base's enumerator and appends to the shared filledPhoneRecords buffer,
 * which the base drains in batches.
 */
using BravaLor.Datasources.Carerix.RUS2015.Support;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.Datasources.Carerix.RUS2015
{
    public class CarerixDatasource : DatasourceBaseCarerix
    {
        /// <summary>
        /// Created when a header is built from credentials or on the first fetch, and then reused
        /// so its retry counters carry over between pages.
        /// </summary>
        private AuthenticationCarerix authenticationCarerix;
        
        /// <summary>
        /// One label per source field: phoneNumber, phoneNumberBusiness, mobileNumber and
        /// mobileNumberBusiness, in that order.
        /// </summary>
        private const String privatePhone ="private phone";
        private const String workPhone ="work phone";
        private const String privateMobile ="private mobile";
        private const String workMobile ="work mobile";
        /// <summary>
        /// The base fetches pages of the smaller of this and the requested batch size, so a batch
        /// of 5000 is downloaded in pages of 1000.
        /// </summary>
        private const int requestSizeLimit = 1000;

        public override int RequestSizeLimit
        {
            get { return requestSizeLimit; }
        }

        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            // Json.NET matches the "Resource" property without regard to case, and the enum is
            // read from its string form, e.g. {"resource":"info"} selects Info.
            CarerixGetInfoResource infoResource = JsonConvert.DeserializeObject<CarerixGetInfo>(JsonDatasourceGetInfoRequest).Resource;

            if (infoResource == CarerixGetInfoResource.Info)
            {
                // The endpoint list is filled by addEndpoints when reading is prepared, so before
                // that this returns an empty array.
                return Endpoints.Select((e) => e.Name).ToArray();
            }
            if (infoResource == CarerixGetInfoResource.AuthenticationHeader)
            {
                return settings.AuthenticationHeader;
            }
 
            // Any other resource value gets this text back instead of an exception.
            return "Unknown GetInfo request.";
        }

        /// <summary>
        /// Initializes the specific datasource.
        /// </summary>
        /// <param name="settings">The settings.</param>
        protected override CarerixSettings InitSpecificDatasource(CarerixSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("Settings");
            }
          
            // The base stores the deserialized settings in this.settings and passes that same
            // object, so both names refer to one instance here. A supplied header together with a
            // system name is used as is. Otherwise the header is built from the system name and
            // access token. The system name is needed in both cases because PopUpUri is built from
            // it.
            if (!string.IsNullOrEmpty(this.settings.AuthenticationHeader) && !string.IsNullOrEmpty(this.settings.SystemName))
            {
                return settings;
            }
            else if  (!string.IsNullOrEmpty(settings.SystemName) && !string.IsNullOrEmpty(settings.AccessToken))
            {
                authenticationCarerix = new AuthenticationCarerix();
                // Stored without the "Basic " prefix, which GetApiDataRequest adds to each
                // request.
                this.settings.AuthenticationHeader = authenticationCarerix.GetAuthenticationHeader(settings.SystemName, settings.AccessToken);
                return settings;
            }
            else
            {
                throw new ArgumentException("Missing AuthorizationHeader or SystemName");
            }

        }

        protected override void addEndpoints(CarerixSettings settings)
        {
            // With no resource selected, contacts are read by default.
            if (settings.IncludeUsers == false && settings.IncludeEmployees == false && settings.IncludeCompanies== false)
            {
                settings.IncludeUsers = true;
            }
            if (settings.IncludeUsers == true)
            {
                // Adds endpoints in the order Contacts, Companies, Employees, which sets the
                // reading order. Name must match a case in FillPhoneRecords, and ApiRequest is the
                // resource name used in the URL and in the JSON path of the reply.
                endpoints.Add(new CarerixEndpoint(){ Name="Contacts",ApiRequest="CRUser"});
            }
            if (settings.IncludeCompanies == true)
            {
                endpoints.Add(new CarerixEndpoint(){ Name="Companies", ApiRequest="CRCompany"});
            }
            if (settings.IncludeEmployees == true)
            {
                endpoints.Add(new CarerixEndpoint(){ Name="Employees", ApiRequest="CREmployee"});
            }
        }

        protected override JToken GetApiData(string endPointApiRequest, int startIndex, int maxResultsDatasourceSpecific, string authenticationHeader)
        {
            // One instance serves the whole run, so that its total error count spans it.
            authenticationCarerix = authenticationCarerix ?? new AuthenticationCarerix();
            return authenticationCarerix.GetApiDataBuilder(endPointApiRequest, startIndex, maxResultsDatasourceSpecific, authenticationHeader);
           
        }

        protected override List<PhoneRecords> FillPhoneRecords(IEnumerable<JToken> phoneRecordData)
        {
            // The endpoint name picks the branch; a name not listed below adds no entries. The
            // same buffer is returned that the base then drains.
            string typeOfEndpoint = endpointEnumerator.Current.Name;
            int recordsBefore = filledPhoneRecords.Count;

            switch (typeOfEndpoint)
            {
                case "Contacts":
                {
                        // Each record yields up to four entries, one per phone field. A field is
                        // used only when it is present and holds a JSON string. For example,
                        // phoneNumber "111" with mobileNumberBusiness "222" gives two entries
                        // labelled "private phone" and "work mobile".
                        foreach (JToken record in phoneRecordData)
                        {
                            JToken phoneNumber = record["phoneNumber"];
                            JToken phoneNumberBusiness = record["phoneNumberBusiness"];
                            JToken mobileNumber = record["mobileNumber"];
                            JToken mobileNumberBusiness = record["mobileNumberBusiness"];

                            if (phoneNumber != null && phoneNumber.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, phoneNumber, privatePhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }
                            if (phoneNumberBusiness != null && phoneNumberBusiness.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, phoneNumberBusiness, workPhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }
                            if (mobileNumber != null && mobileNumber.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, mobileNumber, privateMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }
                            if (mobileNumberBusiness != null && mobileNumberBusiness.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, mobileNumberBusiness, workMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }
                            
                        }      
                }
                break;

                case "Employees":
                {
                        // Same field rules and labels as the Contacts branch.
                        foreach (JToken record in phoneRecordData)
                        {
                            JToken phoneNumber = record["phoneNumber"];
                            JToken phoneNumberBusiness = record["phoneNumberBusiness"];
                            JToken mobileNumber = record["mobileNumber"];
                            JToken mobileNumberBusiness = record["mobileNumberBusiness"];

                            if (phoneNumber != null && phoneNumber.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, phoneNumber, privatePhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }
                            if (phoneNumberBusiness != null && phoneNumberBusiness.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, phoneNumberBusiness, workPhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }
                            if (mobileNumber != null && mobileNumber.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, mobileNumber, privateMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }
                            if (mobileNumberBusiness != null && mobileNumberBusiness.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, mobileNumberBusiness, workMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }

                        }
                }
                break;

                case "Companies":
                {
                        // Same four fields as for people; the display name comes from the
                        // company's "name" field.
                        foreach (JToken record in phoneRecordData)
                        {
                            JToken phoneNumber = record["phoneNumber"];
                            JToken phoneNumberBusiness = record["phoneNumberBusiness"];
                            JToken mobileNumber = record["mobileNumber"];
                            JToken mobileNumberBusiness = record["mobileNumberBusiness"];

                            if (phoneNumber != null && phoneNumber.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, phoneNumber, privatePhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }
                            if (phoneNumberBusiness != null && phoneNumberBusiness.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, phoneNumberBusiness, workPhone, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }
                            if (mobileNumber != null && mobileNumber.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, mobileNumber, privateMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }
                            if (mobileNumberBusiness != null && mobileNumberBusiness.Type == JTokenType.String)
                            {
                                filledPhoneRecords.Add(new FillSpecificPhoneRecord(record, mobileNumberBusiness, workMobile, settings.SystemName, endpointEnumerator.Current.Name, endpointEnumerator.Current.ApiRequest));
                            }

                        }
                }
                break;
            }

            // Counts only the entries this call added, not those left in the buffer from earlier calls.
            totalRecordsAdded = totalRecordsAdded + filledPhoneRecords.Count - recordsBefore;
            return filledPhoneRecords;
        }

        /// <summary>
        /// Turns one record and one of its phone values into a single entry; properties with no
        /// source value stay null.
        /// </summary>
        private class  FillSpecificPhoneRecord : PhoneRecords
        {
            public FillSpecificPhoneRecord(JToken contact, JToken phoneNumber, string phoneLabel, string systemName, string endpointName, string endpointApiRequest)
            {
                // Json.NET prefixes XML attributes with "@" when converting, so this is the id
                // attribute of the record element.
                JToken id = contact["@id"];

                // A company's single name field stands where a person's first name does.
                JToken firstName = contact["firstName"] ?? contact["name"];
                JToken lastName = contact["lastName"];

                if (id != null)
                {
                    Identifier = id.Value<string>();
                }

                if (phoneNumber != null)
                {
                    PhoneNumber = phoneNumber.Value<string>();
                }

                if (phoneLabel != null)
                {
                    PhoneLabel = phoneLabel;
                }

                //The url for a user-record differs from the url for a company/employee-record
                if (id != null && endpointApiRequest != null)
                {
                    if (endpointApiRequest == "CRUser")
                    {
                        PopUpUri = "https://" + systemName + ".carerix.net/#" + endpointApiRequest + ".contact/" + Identifier;
                    }
                    else
                    {
                        PopUpUri = "https://" + systemName + ".carerix.net/#" + endpointApiRequest + "/" + Identifier;
                    }

                }

                // When only one part exists, that part is used, so a company's DisplayName is its name.
                if (firstName != null && lastName != null)
                {
                    // E.g. "Ann" and "Lee" give "Ann Lee".
                    DisplayName = firstName.Value<string>() + " " + lastName.Value<string>();
                }
                else if (lastName != null)
                {
                    // DisplayName starts as null, and string concatenation treats null as empty,
                    // so this yields just the value.
                    DisplayName += lastName.Value<string>();
                }
                else if (firstName != null)
                {
                    DisplayName += firstName.Value<string>();
                }

                // Type holds the endpoint's display name such as "Contacts", not the API resource
                // name.
                Type = endpointName;

            }
        }
    }
}
