// Stand-in for the host program's datasource SDK: the progress events of a read.
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceEndpointProgressInfoEventArgs : EventArgs
    {
        public int Progress { get; set; }
        public int? TotalRecords { get; set; }
    }

    public class DatasourceProgressInfoEventArgs : DatasourceEndpointProgressInfoEventArgs
    {
        public String Message { get; set; }
    }
}
