/*
 * Runs TaskWorker end to end against databases of each test's own. Quotes, pairs and queued jobs
 * go in through RPAgent, the worker claims jobs one DoNextJob call at a time, and the stored
 * result rows are read back. The stored values are compared with a direct Pair.Calculate. Job
 * finish times and the jobsDoing status show which jobs completed. A job that fails must surface
 * only through TaskMessage and must not stop the worker from taking later jobs.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Xunit;

namespace ValnoRel.RightPairs.Tests
{
    public class TaskWorkerTests
    {
        static readonly DateTime D0 = new DateTime(2026, 1, 1);

        /// <summary>
        /// Ordering by date, window and measure gives each row a fixed index, which the tests rely
        /// on. The unboxing casts expect exactly these column types and throw on any other.
        /// </summary>
        static List<Tuple<DateTime, int, int, double>> Results(RPAgent agent)
        {
            List<Tuple<DateTime, int, int, double>> rows = new List<Tuple<DateTime, int, int, double>>();
            using (SqlConnection conn = agent.GetRpConn())
            using (SqlDataReader r = new SqlCommand("select resultdate,resultdays,resultmeasureid,resultvalue from result where resultvaluetypeid=1 order by resultdate,resultdays,resultmeasureid", conn).ExecuteReader())
                while (r.Read())
                    rows.Add(Tuple.Create((DateTime)r[0], (int)r[1], (int)r[2], (double)r[3]));
            return rows;
        }

        [Fact]
        public void AClaimedJobIsComputedForEveryDateAndWindowThenFinished()
        {
            RPAgent agent = Stand.Agent("work");
            Stand.AddQuotes(agent, "AAA", 10, 11, 13, 12, 15, 14, 16, 18);
            Stand.AddQuotes(agent, "BBB", 20, 21, 20, 23, 24, 22, 25, 27);
            // The agent has loaded its pairs before this pair is added.
            Assert.Empty(agent.pairs);
            agent.AddPair("AAA", "BBB", "");
            // From day 3 to day 6, windows 3 to 5 in steps of 2, that is window 3 and window 5.
            agent.AddJob(Measurement.Correlation, (int)ValueType.LogarithmicReturn, 'A', D0.AddDays(3), D0.AddDays(6), 3, 5, 2);

            TaskWorker worker = new TaskWorker(agent, 1);
            // The first call claims and computes the one queued job; the second finds nothing left
            // and returns false.
            Assert.True(worker.DoNextJob());
            Assert.False(worker.DoNextJob());

            // Windows 3 on days 3 to 6 and 5 on days 4 to 6, each with covariance and correlation.
            List<Tuple<DateTime, int, int, double>> rows = Results(agent);
            // Window 3 covers 4 dates and window 5 covers 3 dates, and each of these 7 gets two
            // measures, giving 14 rows.
            Assert.Equal(14, rows.Count);
            Assert.Equal(Tuple.Create(D0.AddDays(3), 3), Tuple.Create(rows[0].Item1, rows[0].Item2));
            Assert.Equal(Tuple.Create(D0.AddDays(6), 5), Tuple.Create(rows[13].Item1, rows[13].Item2));
            Pair pair = agent.GetPair("AAA", "BBB");
            CalculationResult expected = pair.Calculate(new MeasureCollection { Measurement.Correlation }, ValueType.LogarithmicReturn, D0.AddDays(6), 5);
            // The last row is compared with the correlation, so the test expects correlation to
            // sort after covariance by measure id.
            Assert.Equal(expected[Measurement.Correlation], rows[13].Item4, 12);
            Assert.Equal(1, (int)Stand.Scalar(agent, "select count(*) from job where finishtime is not null"));
            // A completed job no longer counts as in progress.
            Assert.Equal(0, agent.GetRPDBStatus().jobsDoing);

            // A culture that writes 08.01.2026 and 0,5 queues and stores jobs all the same.
            Stand.InCulture("de-DE", () =>
            {
                // One date and a single window of 3 add two rows, taking the total from 14 to 16.
                agent.AddJob(Measurement.Correlation, (int)ValueType.LogarithmicReturn, 'A', D0.AddDays(7), D0.AddDays(7), 3, 3, 1);
                Assert.True(worker.DoNextJob());
            });
            rows = Results(agent);
            Assert.Equal(16, rows.Count);
            Assert.Equal(Tuple.Create(D0.AddDays(7), 3), Tuple.Create(rows[15].Item1, rows[15].Item2));
            expected = pair.Calculate(new MeasureCollection { Measurement.Correlation }, ValueType.LogarithmicReturn, D0.AddDays(7), 3);
            Assert.Equal(expected[Measurement.Correlation], rows[15].Item4, 12);
        }

        [Fact]
        public void AFailingJobIsReportedAndLeftUnfinishedAndTheWorkerGoesOn()
        {
            RPAgent agent = Stand.Agent("fail");
            // A constant series has no deviation, so its correlation is not a number and cannot be stored.
            Stand.AddQuotes(agent, "AAA", 10, 10, 10, 10);
            Stand.AddQuotes(agent, "BBB", 20, 21, 20, 23);
            Stand.AddQuotes(agent, "CCC", 30, 32, 31, 33);
            // With AAA to CCC deactivated, the test expects one job per remaining pair. AAA's pair
            // fails and BBB to CCC completes, so a third call finds nothing.
            agent.AddCrossPairs(agent.Insts);
            Stand.Scalar(agent, "update pairs set isactive=0 where inst1='AAA' and inst2='CCC'");
            agent.AddJob(Measurement.Correlation, (int)ValueType.Value, 'A', D0, D0.AddDays(3), 3, 3, 1);

            TaskWorker worker = new TaskWorker(agent, 1);
            List<string> messages = new List<string>();
            worker.TaskMessage += (s, e) => messages.Add(e.Message);
            Assert.True(worker.DoNextJob());
            Assert.True(worker.DoNextJob());
            Assert.False(worker.DoNextJob());
            // The prefix carries the task number passed to the constructor and the failing job's
            // id.
            Assert.StartsWith("Task 1 job 1 error: ", messages[0]);
            // A job that succeeds raises no message here, so the single message is the error.
            Assert.Single(messages);
            // The failed job keeps no finish time, so it still counts as in progress.
            Assert.Equal(1, agent.GetRPDBStatus().jobsDoing);
            Assert.Equal(2, (int)Stand.Scalar(agent, "select jobid from job where finishtime is not null"));
        }
    }
}
