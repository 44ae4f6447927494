using BravaLor.Datasources.Carerix.RUS2015;
using BravaLor.Datasources.RUS2015;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace BravaLor.Datasources.Carerix.RUS2015.Tests
{
    // The datasource is driven through the host SDK stand-in's public calls, as the host does.
    public class SettingsTests
    {
        private const string tokenSettings = "{\"SystemName\":\"demo\",\"AccessToken\":\"demo-token\"}";
        private static readonly string demoHeader = Convert.ToBase64String(Encoding.UTF8.GetBytes("demo:demo-token"));

        [Fact]
        public void InitializeBuildsOrKeepsTheCredentialAndRefusesNone()
        {
            // A system name and an access token with no header give a header built from the two.
            JObject processed = JObject.Parse(new CarerixDatasource().Initialize(tokenSettings, true));
            Assert.Equal(demoHeader, (string)processed["AuthenticationHeader"]);

            // A header given in the settings is kept as it is, even alongside an access token.
            processed = JObject.Parse(new CarerixDatasource().Initialize("{\"SystemName\":\"demo\",\"AuthenticationHeader\":\"given\",\"AccessToken\":\"demo-token\"}", true));
            Assert.Equal("given", (string)processed["AuthenticationHeader"]);

            // Leaving out SystemName makes Initialize throw ArgumentException.
            Assert.Throws<ArgumentException>(() => new CarerixDatasource().Initialize("{\"AccessToken\":\"demo-token\"}", true));
        }

        [Fact]
        public void GetInfoGivesTheCredentialAndTheEnabledEndpointsInOrder()
        {
            CarerixDatasource datasource = new CarerixDatasource();
            datasource.Initialize(tokenSettings, true);
            Assert.Equal(demoHeader, datasource.GetInfo("{\"Resource\":\"authenticationheader\"}"));
            datasource.PrepareForRead();
            // With no Include flag in the settings, only Contacts is listed. The info resource is
            // read after PrepareForRead.
            Assert.Equal(new[] { "Contacts" }, datasource.GetInfo("{\"Resource\":\"info\"}"));

            CarerixDatasource others = new CarerixDatasource();
            others.Initialize("{\"SystemName\":\"demo\",\"AccessToken\":\"demo-token\",\"IncludeEmployees\":true,\"IncludeCompanies\":true}", true);
            others.PrepareForRead();
            // Setting only the employee and company flags drops Contacts. The order is Companies
            // before Employees even though the settings name employees first.
            Assert.Equal(new[] { "Companies", "Employees" }, others.GetInfo("{\"Resource\":\"info\"}"));
        }

        [Fact]
        public void AutoCreateFieldsGivesTheSixRecordFields()
        {
            // Each field is flattened to Identifier:FieldLabel:FieldType so that one list
            // comparison checks all three values and their order. No Initialize call is made
            // first.
            IEnumerable<string> fields = new CarerixDatasource().AutoCreateFields().Select((f) => String.Format("{0}:{1}:{2}", f.Identifier, f.FieldLabel, f.FieldType));
            Assert.Equal(new[] { "Identifier:Identifier:String", "DisplayName:DisplayName:StringFromExpression", "PhoneNumber:PhoneNumber:Phone",
                "PhoneLabel:PhoneLabel:String", "PopUpUri:PopUpUri:Hyperlink", "Type:Type:String" }, fields);
        }
    }

    // Reads through AuthenticationCarerix and HttpWebRequest from the CRM API stand-in: run under stubs/with-crm-api.sh.
    public class ReadTests
    {
        /// <summary>
        /// There is one row per phone number, so a record with several numbers repeats its
        /// identifier, name and type; identifier 103 gives four rows. Endpoints come in the order
        /// Contacts (9 rows), Companies (4) and Employees (2), 15 rows in all.
        /// </summary>
        private static readonly string[] expected = {
            "101|Anna de Vries|+31 20 555 0101|private phone|Contacts", "101|Anna de Vries|+31 6 5550 0101|private mobile|Contacts",
            "102|Bram Jansen|+31 20 555 0102|work phone|Contacts", "102|Bram Jansen|+31 6 5550 0102|work mobile|Contacts",
            "103|Carla Smit|+31 30 555 0103|private phone|Contacts", "103|Carla Smit|+31 30 555 1103|work phone|Contacts",
            "103|Carla Smit|+31 6 5550 0103|private mobile|Contacts", "103|Carla Smit|+31 6 5551 0103|work mobile|Contacts",
            "104|Daan Bakker|+31 6 5550 0104|private mobile|Contacts",
            "201|Northwind Trading|+31 10 555 0201|private phone|Companies",
            "202|Harbour Logistics|+31 10 555 0202|work phone|Companies", "202|Harbour Logistics|+31 6 5550 0202|work mobile|Companies",
            "203|Polder Foods|+31 58 555 0203|private phone|Companies",
            "301|Eva Mulder|+31 40 555 0301|work phone|Employees", "301|Eva Mulder|+31 6 5550 0301|private mobile|Employees" };

        private static CarerixDatasource Initialized()
        {
            Assert.False(String.IsNullOrEmpty(Environment.GetEnvironmentVariable("https_proxy")), "run the tests under stubs/with-crm-api.sh");
            CarerixDatasource datasource = new CarerixDatasource();
            datasource.Initialize("{\"SystemName\":\"demo\",\"AccessToken\":\"demo-token\",\"IncludeUsers\":true,\"IncludeCompanies\":true,\"IncludeEmployees\":true}", true);
            return datasource;
        }

        private static List<string> Rows(IEnumerable<object> batch)
        {
            // Maps each Type value to the page part of the pop-up link. For example, a Contacts
            // record with identifier 101 must end its PopUpUri in #CRUser.contact/101.
            Dictionary<string, string> pages = new Dictionary<string, string>() { { "Contacts", "CRUser.contact" }, { "Companies", "CRCompany" }, { "Employees", "CREmployee" } };
            List<string> rows = new List<string>();
            // JObject.FromObject lets the test read the returned objects by property name whatever
            // their runtime type.
            foreach (JObject record in batch.Select(JObject.FromObject))
            {
                Assert.Equal(String.Format("https://demo.carerix.net/#{0}/{1}", pages[(string)record["Type"]], record["Identifier"]), (string)record["PopUpUri"]);
                rows.Add(String.Join("|", record["Identifier"], record["DisplayName"], record["PhoneNumber"], record["PhoneLabel"], record["Type"]));
            }
            return rows;
        }

        [Fact]
        public void ReadGivesEveryPhoneNumberOfEveryEndpointPageByPage()
        {
            CarerixDatasource datasource = Initialized();
            datasource.PrepareForRead();
            List<string> rows = new List<string>();
            List<int> batchSizes = new List<int>();
            // The cap of 20 batches makes the test end even if FinishedReading is never set.
            while (!datasource.FinishedReading && batchSizes.Count < 20)
            {
                List<string> batch = Rows(datasource.ReadNextData(2));
                batchSizes.Add(batch.Count);
                rows.AddRange(batch);
            }
            Assert.Equal(expected, rows);
            // Fifteen rows in batches of 2 give seven full batches and then 1. Batches cross
            // endpoint boundaries: the fifth holds the last contact and the first company. No
            // empty batch follows the last one.
            Assert.Equal(new[] { 2, 2, 2, 2, 2, 2, 2, 1 }, batchSizes);
            // totalRecordsAdded counts the rows handed out, 15, while GetTotalRecords still gives
            // -1.
            Assert.Equal(expected.Length, datasource.totalRecordsAdded);
            Assert.Equal(-1, datasource.GetTotalRecords());
        }

        [Fact]
        public void PreviewGivesTheFirstRecords()
        {
            CarerixDatasource datasource = Initialized();
            datasource.PrepareForPreview(2);
            // A preview of 2 gives the first two expected rows, both numbers of the first contact.
            Assert.Equal(expected.Take(2), Rows(datasource.ReadNextData(2)));
        }
    }
}
