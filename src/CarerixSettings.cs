/*
 * Datasource settings read from JSON: credentials or a ready header, the system name, and which of
 * three resource lists to read.
 */
using System;

namespace BravaLor.Datasources.Carerix.RUS2015
{
    public class CarerixSettings
    {
        public String SystemName { get; set; }
        public String AccessToken { get; set; }
        public string AuthenticationHeader { get; set; }
        public Boolean IncludeUsers { get; set; }
        public Boolean IncludeEmployees{ get; set; }
        public Boolean IncludeCompanies{ get; set; }
    }
}
