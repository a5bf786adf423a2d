/*
 * Tests RPAgent against a database reached through Stand.Agent, with one name per test. They cover
 * agent registration, instruments, quotes, pairs, the job queue as seen by TaskWorker, stored
 * results, and reading and saving project configuration. Two of the tests sleep just over a second
 * before starting another agent, because agents are told apart by machine and start time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using ValnoRel.RightPairs.Config;
using Xunit;

namespace ValnoRel.RightPairs.Tests
{
    public class AgentTests
    {
        [Fact]
        public void EachAgentRegistersItsOwnActiveRow()
        {
            // Both agents use the same name, and the count run through a sees b's row, so they
            // share one database.
            RPAgent a = Stand.Agent("register");
            // Agents are told apart by machine and start time, so the second starts a second later.
            System.Threading.Thread.Sleep(1100);
            RPAgent b = Stand.Agent("register");
            Assert.NotEqual(a.Id, b.Id);
            // Exactly two active rows: the two agents made here, and no others.
            Assert.Equal(2, (int)Stand.Scalar(a, "select count(*) from agent where agentisactive=1"));
        }

        [Fact]
        public void InstrumentsAreAddedOnceAndReadFromThePriceDatabase()
        {
            RPAgent agent = Stand.Agent("insts");
            // AddInst returns 1 for a new code through both overloads and 0 for a code already
            // present. The stored name stays "Alpha".
            Assert.Equal(1, agent.AddInst(new Ticker("AAA", "Alpha")));
            Assert.Equal(1, agent.AddInst("BBB", "Beta"));
            Assert.Equal(0, agent.AddInst("AAA", "Again"));
            Assert.Equal(new[] { "AAA", "BBB" }, agent.Insts.Keys.OrderBy(k => k));
            Assert.Equal("Alpha", agent.GetInst("AAA").Name);
            // An unknown code gives null; after AddInst, the test calls RefreshInsts before
            // expecting CCC to be found.
            Assert.Null(agent.GetInst("CCC"));
            agent.AddInst("CCC", "Gamma");
            agent.RefreshInsts();
            Assert.NotNull(agent.GetInst("CCC"));
        }

        [Fact]
        public void QuotesAreAddedReadAndDeleted()
        {
            RPAgent agent = Stand.Agent("quotes");
            // The values 10 to 14 land on five consecutive days from D1, as the later asserts on
            // the first and last dates show.
            Stand.AddQuotes(agent, "AAA", 10, 11, 12, 13, 14);
            agent.AddInst("EMPTY", "No quotes");
            agent.RefreshInsts();
            // AddQuote returns 0 for an unknown instrument. For a date that already has a quote
            // (AAA's first day), it also returns 0 and raises an AgentMessage starting "AddQuote
            // error".
            Assert.Equal(0, agent.AddQuote("ZZZ", new DateTime(2026, 1, 1), 1));
            List<string> messages = new List<string>();
            agent.AgentMessage += (s, e) => messages.Add(e.Message);
            Assert.Equal(0, agent.AddQuote("AAA", new DateTime(2026, 1, 1), 99));
            Assert.Contains(messages, m => m.StartsWith("AddQuote error"));

            DataSeries ds = agent.GetDataSeries("AAA");
            Assert.Equal(new[] { 10.0, 11, 12, 13, 14 }, ds.Values);
            Assert.Equal(new DateTime(2026, 1, 1), ds.Keys[0]);

            // GetLastDateValues holds an entry for every instrument; EMPTY has no quotes and so
            // gets the fixed default date checked below.
            InstDateValueCollection last = agent.GetLastDateValues();
            Assert.Equal(new DateTime(2026, 1, 5), last["AAA"].date);
            Assert.Equal(14, last["AAA"].value);
            Assert.Equal(new DateTime(1900, 1, 1), last["EMPTY"].date);

            // The range is inclusive at both ends: days 2 to 4 remove 3 rows, which leaves 10 and
            // 14. Without a range, the remaining 2 go, and an unknown code removes 0.
            Assert.Equal(3, agent.DeleteQuote("AAA", new DateTime(2026, 1, 2), new DateTime(2026, 1, 4)));
            Assert.Equal(new[] { 10.0, 14 }, agent.GetDataSeries("AAA").Values);
            Assert.Equal(2, agent.DeleteQuote("AAA"));
            Assert.Empty(agent.GetDataSeries("AAA"));
            Assert.Equal(0, agent.DeleteQuote("ZZZ"));
        }

        [Fact]
        public void PairsAreStoredInCodeOrderReactivatedAndListed()
        {
            RPAgent agent = Stand.Agent("pairs");
            foreach (string code in new[] { "CCC", "AAA", "BBB" }) agent.AddInst(code, code);
            agent.RefreshInsts();
            // Three instruments give 3 cross pairs, one per unordered couple.
            agent.AddCrossPairs(agent.Insts);
            Assert.Equal(3, (int)Stand.Scalar(agent, "select count(*) from pairs"));
            // Codes are put in order, so (BBB, AAA), (AAA, BBB) and the id all return the same
            // cached Pair, described as "AAA/BBB". An unknown code throws DataException.
            Pair ab = agent.GetPair("BBB", "AAA");
            Assert.Equal("AAA/BBB", ab.Description());
            Assert.Same(ab, agent.GetPair("AAA", "BBB"));
            Assert.Same(ab, agent.GetPair(ab.Id));
            Assert.Throws<DataException>(() => agent.GetPair("AAA", "ZZZ"));

            // The pair is switched off directly in the table, and RefreshPairs reloads it.
            // GetPairList() then lists 2 active pairs, and GetPairList(false) lists all 3.
            Stand.Scalar(agent, "update pairs set isactive=0 where inst1='AAA' and inst2='BBB'");
            agent.RefreshPairs();
            Assert.Equal(2, agent.GetPairList().Count);
            Assert.Equal(3, agent.GetPairList(false).Count);

            List<string> messages = new List<string>();
            agent.AgentMessage += (s, e) => messages.Add(e.Message);
            // AddPair on an existing inactive pair reactivates it and sends one message. AddPair
            // with an unknown code adds no row.
            agent.AddPair("BBB", "AAA", "");
            Assert.Equal(new[] { "Pair AAA/BBB activated." }, messages);
            Assert.Equal(3, (int)Stand.Scalar(agent, "select count(*) from pairs where isactive=1"));
            agent.AddPair("AAA", "ZZZ", "");
            Assert.Equal(3, (int)Stand.Scalar(agent, "select count(*) from pairs"));
        }

        [Fact]
        public void JobsAreQueuedClaimedOnceFinishedAndReleasedFromSilentAgents()
        {
            RPAgent agent = Stand.Agent("jobs");
            foreach (string code in new[] { "AAA", "BBB", "CCC" }) agent.AddInst(code, code);
            agent.RefreshInsts();
            agent.AddCrossPairs(agent.Insts);
            // Only AAA/BBB stays active; AAA/CCC and BBB/CCC are switched off.
            Stand.Scalar(agent, "update pairs set isactive=0 where inst2='CCC'");
            // The identical second call queues a separate job: each worker claims one, and a third
            // claim gets jobId 0, meaning nothing is left.
            Assert.Equal(1, agent.AddJob(Measurement.Correlation, 1, 'A', new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), 20, 30, 5));
            agent.AddJob(Measurement.Correlation, 1, 'A', new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), 20, 30, 5);

            TaskWorker w1 = new TaskWorker(agent, 1);
            TaskWorker w2 = new TaskWorker(agent, 2);
            Job job = w1.GetJob();
            Assert.Equal("AAA", job.inst1);
            Assert.Equal(new DateTime(2026, 1, 31), job.endDate);
            Assert.Equal('A', job.duplicateaction);
            Job other = w2.GetJob();
            Assert.NotEqual(job.jobId, other.jobId);
            Assert.Equal(0, w2.GetJob().jobId);
            // Both jobs are now claimed, so none are waiting; valueName comes from the project's
            // value data.
            RPDBStatus status = agent.GetRPDBStatus();
            Assert.Equal(0, status.jobsWaiting);
            Assert.Equal(2, status.jobsDoing);
            Assert.Equal("Prices", status.valueName);

            // JobDone takes the finished job out of the doing count.
            w1.JobDone(job);
            Assert.Equal(1, agent.GetRPDBStatus().jobsDoing);

            // The agent falls silent; the next heartbeat of another agent releases its unfinished job.
            Stand.Scalar(agent, "update agent set agentlastactive='1/1/2020' where agentid=" + agent.Id);
            // Sleeps so that the new agent gets a different start time from the existing one.
            System.Threading.Thread.Sleep(1100);
            // The new agent's heartbeat finds the silent agent's unfinished job and puts it back
            // to waiting.
            Stand.Agent("jobs").UpdateAgent();
            status = agent.GetRPDBStatus();
            Assert.Equal(1, status.jobsWaiting);
            Assert.Equal(0, status.jobsDoing);
        }

        [Fact]
        public void ResultsAreReadByPairByFilterAndAsMatrix()
        {
            RPAgent agent = Stand.Agent("results");
            foreach (string code in new[] { "AAA", "BBB", "CCC" }) agent.AddInst(code, code);
            agent.RefreshInsts();
            agent.AddCrossPairs(agent.Insts);
            Pair ab = agent.GetPair("AAA", "BBB");
            Pair bc = agent.GetPair("BBB", "CCC");
            TaskWorker worker = new TaskWorker(agent, 1);
            DateTime d1 = new DateTime(2026, 1, 1), d3 = new DateTime(2026, 1, 3);
            // Stores four results: AAA/BBB correlation 0.5 (d1, window 20) and 0.7 (d3, window
            // 21); BBB/CCC correlation 0.9 (d1, window 20) and covariance 0.05 (d3, window 20).
            foreach (var r in new[] { Tuple.Create(ab, d1, 20, Measurement.Correlation, 0.5), Tuple.Create(ab, d3, 21, Measurement.Correlation, 0.7),
                Tuple.Create(bc, d1, 20, Measurement.Correlation, 0.9), Tuple.Create(bc, d3, 20, Measurement.Covariance, 0.05) })
            {
                CalculationResult result = new CalculationResult();
                result.Add(r.Item4, r.Item5);
                result.valueType = ValueType.LogarithmicReturn;
                worker.UpdateResult(r.Item1, result, r.Item2, r.Item3);
            }

            // The lookup by pair, date, window, measure and value type returns only the matching
            // row; BBB/CCC has no correlation on d3.
            PairMeasurementCollection byPair = agent.GetResult(bc, d3, 20, (int)Measurement.Covariance, (int)ValueType.LogarithmicReturn);
            Assert.Equal(Measurement.Covariance, byPair.Single().Measure);
            Assert.Equal(0.05, byPair.Single().Value, 12);
            Assert.Empty(agent.GetResult(bc, d3, 20, (int)Measurement.Correlation, (int)ValueType.LogarithmicReturn));

            // Both pair descriptions contain B. The three correlations 0.5, 0.7 and 0.9 fall
            // within d1 to d3 and windows 20 to 21; the top 2 come back largest first, and the
            // first holds the cached BBB/CCC Pair.
            PairMeasurementCollection top = agent.GetResult("%B%", d1, d3, 20, 21, 2, Measurement.Correlation, ValueType.LogarithmicReturn);
            Assert.Equal(new[] { 0.9, 0.7 }, top.Select(p => p.Value));
            Assert.Same(bc, top[0].Pair);
            Assert.All(top, p => Assert.Equal(Measurement.Correlation, p.Measure));
            Assert.Single(agent.GetResult("%C%", d1, d3, 20, 21, 10, Measurement.Covariance, ValueType.LogarithmicReturn));

            // The x labels span d1 to d3, one per day, so there are 3. value[0,0] is d1 with
            // window 20, value[2,1] is d3 with window 21, and the largest value is 0.7.
            PairMeasurementMatrix m = agent.GetResultMatrix(ab, d1, d3, 20, 21);
            Assert.Equal(3, m.xLabel.Length);
            Assert.Equal(0.5, m.value[0, 0], 12);
            Assert.Equal(0.7, m.value[2, 1], 12);
            Assert.Equal(0.7, m.maxValue, 12);
        }

        [Fact]
        public void ProjectConfigurationIsReadFromArgumentsAndSavedProjectLoadsAgain()
        {
            // The connection string holds &, < and a quote, and it comes back verbatim. The select
            // string is built as "select code,name from inst where" plus the condition.
            RPConfig config = new RPConfig("Data Source=x;Password=a&b<\"c", 2, ValueType.ArithmeticReturn, Measurement.Covariance, ExternalQuoteSource.Yahoo, 120,
                "Prices", "Data Source=y", "inst", "code", "name", "code <> 'X'", "quote", "code", "date", "value");
            Assert.Equal("Data Source=x;Password=a&b<\"c", config.Rpdb.connectionString);
            Assert.Equal(2, config.preference.worker);
            Assert.Equal(ValueType.ArithmeticReturn, config.preference.valueType);
            Assert.Equal(120, config.preference.noOfData);
            ValueData vd = config.ValueDatas["Prices"];
            Assert.Equal("select code,name from inst where code <> 'X'", vd.instTable.GetSelectString());
            Assert.Equal("date", vd.valueTable.dateField.name);

            // A project file may hold comments; the project is saved as it stands now.
            XmlDocument doc = new XmlDocument();
            // XML comments are put before and inside Preference. Changes made to the loaded
            // configuration are saved, and a reload of the saved file shows them along with the
            // same connection string.
            doc.LoadXml(Stand.ProjectXml("save").Replace("<Preference>", "<!-- preferences --><Preference><!-- workers -->"));
            RPAgent agent = new RPAgent(doc);
            agent.config.preference.noOfData = 90;
            agent.valueData.instTable.where.condition = "instcode <> 'X'";
            string file = Path.GetTempFileName();
            agent.SaveProject(file);
            doc = new XmlDocument();
            doc.Load(file);
            RPAgent again = new RPAgent(doc);
            Assert.Equal(agent.config.Rpdb.connectionString, again.config.Rpdb.connectionString);
            Assert.Equal(90, again.config.preference.noOfData);
            Assert.Equal("select instcode,instname from inst where instcode <> 'X'", again.valueData.instTable.GetSelectString());
            File.Delete(file);
        }
    }
}
