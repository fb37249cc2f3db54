/*
 * Reads a tab-separated file of id, key and value rows, groups adjacent rows that share an id into
 * one dictionary, and inserts each group as a row of the arelloagents table. Main streams the file
 * and calls Save whenever the id changes and once more at the end. Save maps the dictionary's keys
 * onto named SQL parameters and hands them to ExecuteSQL. ExecuteSQL and GetDataTable share one
 * connection string and one retry scheme: up to ten attempts, a final failure written to the
 * eventlog table, then the last exception rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Data.SqlClient;

namespace FromBriralix
{
    class Program
    {
        /// <summary>
        /// Every connection this class opens uses this string, including the ones that write to
        /// eventlog.
        /// </summary>
        static string connectionString = @"Data Source=.\MSSQLSERVER2012;Initial Catalog=GCrawlerProduction;Persist Security Info=True;User ID=sa;Password=<password>";
        static void Main(string[] args)
        {
            // This first instance is discarded unused, because the first row always starts a new
            // group.
            var dict = new Dictionary<string, string>();
            // FileShare.ReadWrite lets other processes keep reading or writing the file while it
            // is open here.
            using (var fs = File.Open(@"D:\DATA\parsed\parsed.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var bs = new BufferedStream(fs))
            using (var sr = new StreamReader(bs))
            {
                // The empty string means no group has started yet, so the first row opens a group
                // without saving anything.
                string id="";
                string s;
                while ((s = sr.ReadLine()) != null)
                {
                    // Each line needs at least three tab-separated fields; fewer makes p[1] or
                    // p[2] throw IndexOutOfRangeException.
                    var p = s.Split('\t');
                    // Rows for one id must be adjacent. With ids A, A, B, A the rows form three
                    // groups, so A is saved twice.
                    if(p[0] !=id)
                    {
                        if (id != "")
                            Save(dict);
                        dict = new Dictionary<string,string>();
                        id = p[0];
                        // Stored under the key "id", which Save reads back as @agentid.
                        dict.Add("id", id);
                        
                    }
                    // Dictionary.Add throws ArgumentException if a key repeats within one id, or
                    // if a row's key is literally "id".
                    dict.Add(p[1],p[2]);
                }
                // Saves the last group, since no later id change will trigger it.
                if (id != "")
                    Save(dict);
            }
        }
        /// <summary>
        /// Each key read below must exist with exactly this spelling and case. A missing one makes
        /// the indexer throw KeyNotFoundException before any database call.
        /// </summary>
        static void Save(Dictionary<string,string> agent)
        {
            var sql = "insert into arelloagents(agentid,name,address,image,officephone,officefax,licencenumber,licencetype,licencestatus,licencefirstissueddate,licencelastrenualdate,licenceexpirationdate,updateinfo)";
            sql += " values (";
            sql += "@agentid,";
            sql += "@name,";
            sql += "@address,";
            sql += "@image,";
            sql += "@officephone,";
            sql += "@officefax,";
            sql += "@licencenumber,";
            sql += "@licencetype,";
            sql += "@licencestatus,";
            sql += "@licencefirstissueddate,";
            sql += "@licencelastrenualdate,";
            sql += "@licenceexpirationdate,";
            sql += "@updateinfo)";

            var parameters = new Dictionary<string, object>();
            parameters.Add("@agentid", agent["id"]);
            parameters.Add("@name", agent["name"]);
            parameters.Add("@address", agent["address"]);
            parameters.Add("@image", agent["image"]);
            parameters.Add("@officephone", agent["contact Office Phone"]);
            parameters.Add("@officefax", agent["contact Office Fax"]);
            parameters.Add("@licencenumber", agent["license Number"]);
            parameters.Add("@licencetype", agent["license Type"]);
            parameters.Add("@licencestatus", agent["license Status"]);
            parameters.Add("@licencefirstissueddate", agent["license First Issued Date"]);
            parameters.Add("@licencelastrenualdate", agent["license Last Renewal Date"]);
            parameters.Add("@licenceexpirationdate", agent["license Expiration Date"]);
            parameters.Add("@updateinfo", agent["updateinfo"]);
            
            ExecuteSQL(sql, parameters);
        }
        /// <summary>
        /// Tries the query up to ten times. The tenth failure is logged and its exception thrown.
        /// </summary>
        public static DataTable GetDataTable(string sql)
        {
            // The counter drops before each attempt, so the tenth attempt sees zero, and only that
            // attempt writes to eventlog.
            var trycounter = 10;
            // Each failed attempt overwrites this, so only the most recent exception is thrown
            // after the loop.
            var exception = new Exception("none");
            while (trycounter > 0)
            {
                trycounter--;
                try
                {

                    using (var conn = new SqlConnection(connectionString))
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        try
                        {
                            conn.Open();
                            cmd.CommandTimeout = 120;

                            using (var sqlDataReader = cmd.ExecuteReader())
                            {
                                var dataTable = new DataTable();
                                dataTable.Load(sqlDataReader);
                                conn.Close();
                                return dataTable;
                            }
                        }
                        catch (Exception e)
                        {
                            exception = e;
                            // Earlier failures are retried at once, with no delay and no logging.
                            if (trycounter == 0)
                            {
                                var logmessage = e.Message + "\r\n" + sql + "\r\n" + e.StackTrace;
                                using (var logconn = new SqlConnection(connectionString))
                                using (var logcmd = new SqlCommand("insert into eventlog ([event]) values(@event)", logconn))
                                {
                                    logcmd.Parameters.AddWithValue("@event", "err: " + logmessage);
                                    logconn.Open();
                                    logcmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // This catches failures outside the inner try, such as an error while writing
                    // the log entry. On the last attempt that logging error, not the query error,
                    // is what gets thrown.
                    exception = e;
                }
            }
            throw exception;
        }
        public static void ExecuteSQL(string sql)
        {
            // Sends the statement with no parameters through the same retry and logging path.
            ExecuteSQL(sql, new Dictionary<string, object>());
        }
        static void ExecuteSQL(string sql, Dictionary<string, object> parameters)
        {
            var trycounter = 10;
            var exception = new Exception("none");
            while (trycounter > 0)
            {
                trycounter--;
                try
                {
                    using (var conn = new SqlConnection(connectionString))
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        // Parameters are added again on each attempt because each attempt builds a
                        // new command.
                        foreach (var parameter in parameters)
                            cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        try
                        {

                            cmd.CommandTimeout = 120;
                            conn.Open();
                            cmd.ExecuteNonQuery();
                            // Returning on success ends the loop. Without it, the statement would
                            // run again until the counter reached zero.
                            return;
                        }
                        catch (Exception e)
                        {
                            exception = e;
                            if (trycounter == 0)
                            {
                                var logmessage = e.Message + "\r\n" + sql + "\r\n" + e.StackTrace;
                                using (var logconn = new SqlConnection(connectionString))
                                using (var logcmd = new SqlCommand("insert into eventlog ([event]) values(@event)", logconn))
                                {
                                    logcmd.Parameters.AddWithValue("@event", "err: " + logmessage);
                                    logconn.Open();
                                    logcmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }
            }
            throw exception;
        }
    }
}
