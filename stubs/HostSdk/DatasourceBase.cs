// Stand-in for the host program's datasource SDK: the base of a datasource. The host drives a
// datasource through the public calls, each of which hands on to the datasource's own method.
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015
{
    public abstract class DatasourceBase : LogBase
    {
        /// <summary>
        /// Set by the datasource when the last batch has been handed out.
        /// </summary>
        public Boolean FinishedReading { get; protected set; }

        public event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnEndpointProgressInfo;
        public event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;

        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract void DatasourcePrepareForRead();
        protected abstract void DatasourcePrepareForPreview(int PreviewSize);
        protected abstract IEnumerable<object> DatasourceReadNextData(int requestSize);
        protected abstract int DatasourceGetTotalRecords();
        protected abstract void DatasourceFinalize();

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return DatasourceGetInfo(JsonDatasourceGetInfoRequest);
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return DatasourceAutoCreateFields();
        }

        public void PrepareForRead()
        {
            DatasourcePrepareForRead();
        }

        public void PrepareForPreview(int PreviewSize)
        {
            DatasourcePrepareForPreview(PreviewSize);
        }

        public IEnumerable<object> ReadNextData(int requestSize)
        {
            return DatasourceReadNextData(requestSize);
        }

        public int GetTotalRecords()
        {
            return DatasourceGetTotalRecords();
        }

        public void FinalizeRead()
        {
            DatasourceFinalize();
        }

        protected void fireDatasourceEndpointProgressInfo(int progress, int? totalRecords)
        {
            EventHandler<DatasourceEndpointProgressInfoEventArgs> handler = OnEndpointProgressInfo;
            if (handler != null)
            {
                handler(this, new DatasourceEndpointProgressInfoEventArgs() { Progress = progress, TotalRecords = totalRecords });
            }
        }

        protected void fireProgressInfo(string message, int progress, int? totalRecords)
        {
            EventHandler<DatasourceProgressInfoEventArgs> handler = OnProgressInfo;
            if (handler != null)
            {
                handler(this, new DatasourceProgressInfoEventArgs() { Message = message, Progress = progress, TotalRecords = totalRecords });
            }
        }
    }
}
