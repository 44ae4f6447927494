// Does the host program's part: loads the datasource, initialises it with a settings file and reads
// it batch by batch, or previews one batch.
// Usage: Example SETTINGSFILE BATCHSIZE [preview]
using BravaLor.Datasources.Carerix.RUS2015;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 0 after a full run and 1 when any step throws. A missing or non-numeric argument
        /// also gives 1, because args are read inside the try.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                int batchSize = int.Parse(args[1]);
                // Only an exact third argument "preview" selects preview mode; any other value
                // reads everything.
                Boolean preview = args.Length > 2 && args[2] == "preview";
                CarerixDatasource datasource = new CarerixDatasource();
                // The handlers are attached before Initialize so that anything logged or reported
                // from then on goes to stderr, leaving stdout for the settings, fields, endpoints
                // and records.
                LogBase.OnLog += (sender, level, message) => Console.Error.WriteLine(String.Format("[{0}] {1}", level, message));
                datasource.OnProgressInfo += (sender, e) => Console.Error.WriteLine(String.Format("[Progress] {0}: {1}", e.Message, e.Progress));

                // FullImport is passed as true. The tests show the returned string is the
                // processed settings JSON with AuthenticationHeader filled in.
                Console.WriteLine(String.Format("Settings: {0}", datasource.Initialize(File.ReadAllText(args[0]), true)));
                Console.WriteLine(String.Format("Authentication header: {0}", datasource.GetInfo("{\"Resource\":\"authenticationheader\"}")));
                foreach (DatasourceField field in datasource.AutoCreateFields())
                {
                    Console.WriteLine(String.Format("Field: {0} ({1})", field.Identifier, field.FieldType));
                }

                if (preview)
                {
                    // In preview the batch size is also the preview size, and the loop below makes
                    // just one ReadNextData call.
                    datasource.PrepareForPreview(batchSize);
                }
                else
                {
                    datasource.PrepareForRead();
                }
                Console.WriteLine(String.Format("Endpoints: {0}", JsonConvert.SerializeObject(datasource.GetInfo("{\"Resource\":\"info\"}"))));
                // The do-while always makes at least one ReadNextData call. In full mode it
                // repeats until the datasource sets FinishedReading.
                do
                {
                    foreach (object record in datasource.ReadNextData(batchSize))
                    {
                        Console.WriteLine(JsonConvert.SerializeObject(record));
                    }
                }
                while (!preview && !datasource.FinishedReading);

                // This is printed before FinalizeRead. After a full read the tests get -1 here.
                Console.WriteLine(String.Format("Total records: {0}", datasource.GetTotalRecords()));
                datasource.FinalizeRead();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(String.Format("Failed: {0}", ex.Message));
                return 1;
            }
        }
    }
}
