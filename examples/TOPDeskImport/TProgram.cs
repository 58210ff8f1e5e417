// The host's part: runs TDatasourceTOPDesk against a TOPdesk server and prints what it gives.
using System;
using System.Collections.Generic;
using System.Linq;
using RUCS2017DatasourceTOPDesk;

namespace TOPDeskImport
{
    public class TProgram
    {
        public static int Main(string[] aArguments)
        {
            var LDatasource = new TDatasourceTOPDesk();
            LDatasource.LogEvent += (aLevel, aMessage) => Console.WriteLine("Log " + aLevel + ": " + aMessage);
            LDatasource.ProgressInfoEvent += (aStatus, aIndex, aTotal) => Console.WriteLine("Progress " + aStatus + ": " + aIndex);
            try
            {
                // The first argument is the JSON settings text (Url, UserName and Password in the
                // tests). A missing argument also throws inside this try, so it too prints a
                // message and exits with 1.
                LDatasource.Initialize(aArguments[0], true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine("Fields: " + string.Join(", ", LDatasource.DatasourceFields.Select(aField => aField.Identifier + " (" + aField.FieldType + ")")));
            var LIndex = 0;
            var LMore = true;
            while (LMore)
            {
                var LRows = new List<string[]>();
                // Each pass gets a fresh list, so only that batch is printed. LIndex advances
                // through ref, and false marks the last batch.
                LMore = LDatasource.GetDatasourceRows(ref LIndex, 100, null, LRows);
                foreach (var LRow in LRows)
                {
                    Console.WriteLine(string.Join(" | ", LRow));
                }
            }
            // Failed can be true after some rows were already printed, when a query fails partway
            // through, and the exit code is then 1.
            Console.WriteLine("Failed: " + LDatasource.Failed);
            return LDatasource.Failed ? 1 : 0;
        }
    }
}
