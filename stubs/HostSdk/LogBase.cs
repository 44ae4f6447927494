// Stand-in for the host program's datasource SDK: the log that every datasource part writes to.
using System;

namespace BravaLor.Datasources.RUS2015.Support
{
    public enum DatasourceLogLevel
    {
        Trace,
        Debug,
        Info,
        Error
    }

    public class LogBase
    {
        /// <summary>
        /// One event for every LogBase, so that the host also hears the parts a datasource makes itself.
        /// </summary>
        public static event Action<LogBase, DatasourceLogLevel, string> OnLog;

        protected void fireLog(DatasourceLogLevel level, string message)
        {
            Action<LogBase, DatasourceLogLevel, string> handler = OnLog;
            if (handler != null)
            {
                handler(this, level, message);
            }
        }
    }
}
