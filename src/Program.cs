/*
 * Connects to a company database through the SAPbobsCOM Company object using settings from the app
 * config, then writes batch and bin allocations for a list of picked rows into a sales order and a
 * pick list. Each picked row is a semicolon-separated record whose fields are read by position: 2
 * quantity, 3 batch number, 5 bin AbsEntry, 6 order DocEntry, 7 pick list line, 8 order line
 * number. Main connects, checks parameters, updates the order, then updates the pick list, in that
 * order. Each document is changed in memory and saved with one Update call, and any exception is
 * printed by Main.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using SAPbobsCOM;

namespace PicklistUpdate
{
    static class Program
    {
        static string ServerType = ConfigurationManager.AppSettings["ServerType"];
        static string ServerName = ConfigurationManager.AppSettings["ServerName"];
        static string DatabaseName = ConfigurationManager.AppSettings["DatabaseName"];
        static string DatabaseUserName = ConfigurationManager.AppSettings["DatabaseUserName"];
        static string DatabasePassword = ConfigurationManager.AppSettings["DatabasePassword"];
        static string SapUserName = ConfigurationManager.AppSettings["SapUserName"];
        static string SapPassword = ConfigurationManager.AppSettings["SapPassword"];

        static string Picklist = ConfigurationManager.AppSettings["Picklist"];
        /// <summary>
        /// Rows are separated by '|' in the "picked" setting. Because this runs during static
        /// initialization, a missing setting makes Split throw before Main's try block is entered.
        /// </summary>
        static string[] PickedRows = ConfigurationManager.AppSettings["picked"].Split('|');

        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine(" Connecting to company...");

                var company = ConnectToCompany();

                Console.WriteLine();

                // Runs only after a connection has been made, so a missing Picklist is reported
                // after connecting.
                CheckParameters();

                Console.WriteLine("   Setting allocations in BaseDoc... ");

                UpdateConfiguredBaseDoc(company);

                Console.WriteLine("\n   Setting allocations in Picklist... ");

                // Runs even when the order update returned an error code, because that code is
                // printed and not thrown.
                UpdateConfiguredPickList(company);

                Console.WriteLine();
            }
            catch (Exception e)
            {
                Console.WriteLine("   Error: " + e.Message);
            }
            // Waits for a key on both the success and the error path, so the console output stays
            // visible.
            Console.ReadKey();
            Console.WriteLine();

            Console.Write(" Exiting... ");
        }

        private static void UpdateConfiguredBaseDoc(Company company)
        {
            var mySW = Stopwatch.StartNew();

            Documents baseDoc = company.GetBusinessObject(BoObjectTypes.oOrders);

            // Only the first row supplies the order DocEntry (field 6), and every row is applied
            // to that one order. This read happens before the empty-row check, so an empty first
            // entry makes the [6] index throw.
            var firstRow = PickedRows[0].Replace("\r\n", string.Empty);
            var baseDocEntry = firstRow.Split(';')[6];

            baseDoc.GetByKey(Int32.Parse(baseDocEntry));

            foreach (var pickedRow in PickedRows)
            {
                var swInner = Stopwatch.StartNew();

                // Skips empty entries, such as the one a trailing '|' produces.
                if (pickedRow.Length < 1) continue;

                var row = pickedRow.Replace("\r\n", string.Empty).Split(';');
                var quantity = Double.Parse(row[2], CultureInfo.InvariantCulture);
                var batchNumber = row[3];
                var baseDocLineNum = Int32.Parse(row[8]);

                // Lines are reached by position and then compared by LineNum, because LineNum is
                // the line's document key and can differ from its index.
                for (var i = 0; i < baseDoc.Lines.Count; i++)
                {
                    baseDoc.Lines.SetCurrentLine(i);

                    if (baseDoc.Lines.LineNum != baseDocLineNum) continue;

                    var batches = baseDoc.Lines.BatchNumbers;
                    var found = false;

                    // Overwrites the quantity of every batch entry with a matching number, rather
                    // than adding to it.
                    for (var bi = 0; bi < batches.Count; bi++)
                    {
                        batches.SetCurrentLine(bi);

                        if (batches.BatchNumber != batchNumber) continue;

                        batches.Quantity = quantity;
                        found = true;
                    }

                    // When no entry matches, the entry left current by the loop (the last one) is
                    // reused if its batch number is empty. Otherwise Add appends a new entry,
                    // which becomes current, and it is filled in.
                    if (!found)
                    {
                        if (!String.IsNullOrEmpty(batches.BatchNumber))
                            batches.Add();
                        batches.BatchNumber = batchNumber;
                        batches.Quantity = quantity;
                    }

                    // Stops at the first matching line, so each row's time covers its scan up to
                    // that line.
                    swInner.Stop();
                    Console.WriteLine("      BaseDoc allocation (" + batchNumber + ") " + swInner.ElapsedMilliseconds + " ms");
                }
            }

            var sw = Stopwatch.StartNew();
            // Saves all row changes in one call. A nonzero return is printed with the last error
            // description instead of being thrown.
            var retval = baseDoc.Update();
            sw.Stop();

            if (retval != 0)
            {
                Console.WriteLine("   ERROR: " + retval + " " + company.GetLastErrorDescription());
            }

            mySW.Stop();

            Console.WriteLine("   BaseDoc allocation total: " + mySW.ElapsedMilliseconds + " ms (update: " + sw.ElapsedMilliseconds + " ms)");
        }

        private static void UpdateConfiguredPickList(Company company)
        {
            var mySW = Stopwatch.StartNew();

            PickLists pickList = company.GetBusinessObject(BoObjectTypes.oPickLists);

            // Picklist is known to be non-empty here, but Int32.Parse throws if it is not numeric.
            pickList.GetByKey(Int32.Parse(Picklist));

            foreach (var pickedRow in PickedRows)
            {
                if (pickedRow.Length < 1) continue;

                var row = pickedRow.Replace("\r\n", string.Empty).Split(';');
                var quantity = Double.Parse(row[2], CultureInfo.InvariantCulture);
                var batchNumber = row[3];
                var binAbsEntry = Int32.Parse(row[5]);
                var pickEntryLine = Int32.Parse(row[7]);

                for (var i = 0; i < pickList.Lines.Count; i++)
                {
                    var swInner = Stopwatch.StartNew();
                    pickList.Lines.SetCurrentLine(i);

                    // Pick list lines are matched on LineNumber against field 7.
                    if (pickList.Lines.LineNumber != pickEntryLine) continue;

                    var batches = pickList.Lines.BatchNumbers;
                    var found = false;

                    for (var bi = 0; bi < batches.Count; bi++)
                    {
                        batches.SetCurrentLine(bi);

                        if (batches.BatchNumber != batchNumber) continue;

                        batches.Quantity = quantity;
                        found = true;
                    }

                    if (!found)
                    {
                        if (!String.IsNullOrEmpty(batches.BatchNumber))
                            batches.Add();
                        batches.BatchNumber = batchNumber;
                        batches.Quantity = quantity;
                    }

                    // Bin allocations are handled after the batch step, so a batch added above
                    // already exists when its index is looked up below.
                    var binallocations = pickList.Lines.BinAllocations;
                    found = false;

                    for (var b = 0; b < binallocations.Count; b++)
                    {
                        binallocations.SetCurrentLine(b);

                        // Bin entries are matched on their bin AbsEntry (field 5), and matching
                        // entries get the row quantity.
                        if (binallocations.BinAbsEntry != binAbsEntry) continue;

                        binallocations.Quantity = quantity;
                        found = true;
                    }

                    if (!found)
                    {
                        // A BinAbsEntry above zero means the current entry is in use, so a new one
                        // is added. Otherwise the empty entry is filled in.
                        if (binallocations.BinAbsEntry > 0)
                            binallocations.Add();
                        binallocations.BinAbsEntry = binAbsEntry;
                        // Links the bin allocation to its batch by the batch's zero-based position
                        // in the line's batch collection.
                        binallocations.SerialAndBatchNumbersBaseLine = GetBatchBaseLine(batches, batchNumber);
                        binallocations.Quantity = quantity;
                    }
                    swInner.Stop();
                    Console.WriteLine("      PickList allocation (" + batchNumber + ") " + swInner.ElapsedMilliseconds + " ms");
                }
            }

            var sw = Stopwatch.StartNew();
            var retval = pickList.Update();
            sw.Stop();

            if (retval != 0)
            {
                Console.WriteLine("   ERROR: " + retval + " " + company.GetLastErrorDescription());
            }

            mySW.Stop();

            Console.WriteLine("   PickList allocation total: " + mySW.ElapsedMilliseconds + " ms (update: " + sw.ElapsedMilliseconds + " ms)");
        }

        /// <summary>
        /// Returns the zero-based index of the first batch entry whose number matches, or -1 if
        /// none does. It moves the collection's current line as it searches. For example, with
        /// entries A, B and C, searching for B returns 1 and leaves B current.
        /// </summary>
        private static int GetBatchBaseLine(BatchNumbers batchNums, string batchNumber)
        {
            for (var bi = 0; bi < batchNums.Count; bi++)
            {
                batchNums.SetCurrentLine(bi);

                if (batchNums.BatchNumber == batchNumber)
                    return bi;
            }

            return -1;
        }

        private static void CheckParameters()
        {
            // Only Picklist is checked. The picked rows and connection settings are validated only
            // by the parsing and connection that use them.
            if (String.IsNullOrEmpty(Picklist)) { throw new Exception("Picklist number must be set in app.config"); }
        }

        private static Company ConnectToCompany()
        {
            Company company = new Company();

            company.Server = ServerName;
            company.CompanyDB = DatabaseName;
            company.UserName = SapUserName;
            company.Password = SapPassword;
            company.UseTrusted = false;
            // Maps the configured text to a database server type. Any other value throws before
            // Connect is attempted.
            switch (ServerType)
            {
                case "HANA":
                    company.DbServerType = BoDataServerTypes.dst_HANADB;
                    break;
                case "SQL2008":
                    company.DbServerType = BoDataServerTypes.dst_MSSQL2008;
                    break;
                case "SQL2012":
                    company.DbServerType = BoDataServerTypes.dst_MSSQL2012;
                    break;
                case "SQL2014":
                    company.DbServerType = BoDataServerTypes.dst_MSSQL2014;
                    break;
                case "SQL2016":
                    company.DbServerType = BoDataServerTypes.dst_MSSQL2016;
                    break;
                default:
                    throw new Exception($"Invalid ServerType '{ServerType}' in app.config");
            }
            company.DbUserName = DatabaseUserName;
            company.DbPassword = DatabasePassword;


            var ret = company.Connect();
            // Connect returns zero on success. On failure, the code and message from GetLastError
            // are thrown for Main to print.
            if (ret != 0)
            {
                int errCode;
                String errMsg;
                company.GetLastError(out errCode, out errMsg);
                throw new Exception($" Connection to company failed: { errCode } { errMsg }");
            }
            Console.WriteLine($" Connection to company successful.");

            return company;
        }
    }
}
