using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;

namespace ValnoRel.RightPairs.Tests
{
    /// <summary>
    /// The example project pointed at the test run's SQL Server stand-in, with catalogs of the
    /// test's own, so each test starts from empty databases.
    /// </summary>
    static class Stand
    {
        public static string ProjectXml(string name)
        {
            string dir = Path.GetDirectoryName(typeof(Stand).Assembly.Location);
            string xml = File.ReadAllText(Path.Combine(dir, "example.xml"));
            return xml.Replace("127.0.0.1,11433", Environment.GetEnvironmentVariable("RP_TEST_SQL") ?? "127.0.0.1,11433")
                .Replace("Initial Catalog=", "Initial Catalog=" + name + "_");
        }

        public static RPAgent Agent(string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(ProjectXml(name));
            return new RPAgent(doc);
        }

        /// <summary>
        /// Adds each code with quotes on consecutive days from 1 Jan 2026.
        /// </summary>
        public static void AddQuotes(RPAgent agent, string code, params double[] values)
        {
            agent.AddInst(code, code + " Inc.");
            agent.RefreshInsts();
            for (int i = 0; i < values.Length; i++)
                agent.AddQuote(code, new DateTime(2026, 1, 1).AddDays(i), values[i]);
        }

        /// <summary>
        /// Runs the action with the thread's culture set to the one named.
        /// </summary>
        public static void InCulture(string name, Action action)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        public static object Scalar(RPAgent agent, string sql)
        {
            using (SqlConnection conn = agent.GetRpConn())
                return new SqlCommand(sql, conn).ExecuteScalar();
        }
    }
}
