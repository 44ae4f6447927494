/*
 * Pairs an endpoint's display name with its API resource name.
 */
using System;

namespace BravaLor.Datasources.Carerix.RUS2015
{
    public class CarerixEndpoint
    {
        public String Name { get; set; }
        public String ApiRequest { get; set; }
    }
}
