/*
 * Runs calculation jobs from a shared database queue on behalf of one task of an agent. DoNextJob
 * claims a job through GetJob and loads the job's pair under a lock on the agent. It then computes
 * each date and window, writes every result with UpdateResult, and marks the job finished with
 * JobDone. The finalizer hands back claims that were never finished. All methods share one
 * connection and one command whose text and parameters each call overwrites, so calls on one
 * worker must not overlap.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Data.SqlTypes;
using ValnoRel.Mathematics;

namespace ValnoRel.RightPairs
{
    public class TaskWorker
    {
        private RPAgent agent;
        public int Id;

        private SqlConnection conn = new SqlConnection();
        private SqlCommand cmd = new SqlCommand();

        public TaskWorker(RPAgent parentAgent, int taskId)
        {
            agent = parentAgent;
            Id = taskId;
            conn = agent.GetRpConn();
            cmd.Connection = conn;
        }

        /// <summary>
        /// On finalization, releases every job this agent/task claimed but never finished so
        /// another worker can claim it; the count reported is the number of rows put back into the
        /// queue. At shutdown the connection or the listeners may be gone already: the error is
        /// passed over, and jobs left claimed are released once the agent falls silent.
        /// </summary>
        ~TaskWorker()
        {
            int unfinished;

            try
            {
                if (conn.State == ConnectionState.Closed) conn.Open();
                cmd.CommandText = "update job set agentid=null,taskid=null,calctime=null where agentid=" + agent.Id + " and taskid=" + Id + " and finishtime is null";
                unfinished = cmd.ExecuteNonQuery();
                // Handlers of this message run on the finalizer thread, not on the thread that
                // used the worker.
                TaskMessageEventArgs ea = new TaskMessageEventArgs(agent, Id, "Task " + Id + " closed. Total unfinished jobs: " + unfinished);
                if (TaskMessage != null) TaskMessage(this, ea);
            }
            catch (Exception)
            {
            }
        }

        public delegate void TaskMessageEventHandler(object sender, TaskMessageEventArgs e);
        /// <summary>
        /// Carries status text: the close count from the finalizer and job errors from DoNextJob.
        /// </summary>
        public event TaskMessageEventHandler TaskMessage;

        /// <summary>
        /// Finds the stored pair for two instrument codes given in either order. The codes are
        /// sorted with string.CompareTo, so (B, A) is queried as (A, B). It returns null when no
        /// row matches, because ExecuteScalar then yields null; otherwise the agent resolves the
        /// id.
        /// </summary>
        public Pair GetPair(string inst1, string inst2)
        {
            String a, b;
            Object o;

            if (inst1.CompareTo(inst2) < 0)
            {
                a = inst1; b = inst2;
            }
            else
            {
                a = inst2; b = inst1;
            }
            cmd.CommandText = "select pairid from pairs where inst1=@inst1 and inst2=@inst2";
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@inst1", a ?? "");
            cmd.Parameters.AddWithValue("@inst2", b ?? "");
            o = cmd.ExecuteScalar();
            cmd.Parameters.Clear();
            if (o == null)
            {
                return null;
            }
            return agent.GetPair((int)o);

        }

        /// <summary>
        /// Claims one unclaimed job and returns it, or returns a Job with jobId 0 when the queue is
        /// empty. It reads up to ten candidates and tries each with an update that only succeeds
        /// while taskid is still null, so when two workers race for a row exactly one of them sees
        /// a count of 1. If other workers took every candidate first, the loop queries again.
        /// </summary>
        public Job GetJob()
        {
            Job job = new Job();
            bool cont = false;
            
            job.jobId = 0;
            while (job.jobId == 0 && !cont)
            {
                DataSet ds = new DataSet();
                cmd.CommandText = "select top 10 jobid,pairs.pairid as pairid,inst1,inst2,startdate,enddate,measureid,nod1,nod2,increment,duplicateaction,valuetypeid from job,pairs where taskid is null and job.pairid=pairs.pairid";
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(ds);
                // One claim time is used for every candidate in the batch.
                DateTime t0 = DateTime.Now;
                if (ds.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        int jobId = (int)dr["jobid"];
                        cmd.CommandText = "update job set agentid=" + agent.Id + ", taskid=" + Id +
                            ",calctime='" + t0.ToString(new CultureInfo("en-us")) + "' where jobid=" + jobId + " and taskid is null";
                        int n = cmd.ExecuteNonQuery();
                        if (n == 1)
                        {
                            job.jobId = jobId;
                            job.pairid = (int)dr["pairid"];
                            job.inst1 = (string)dr["inst1"];
                            job.inst2 = (string)dr["inst2"];
                            job.startDate = (DateTime)dr["startdate"];
                            job.endDate = (DateTime)dr["enddate"];
                            job.measure = (int)dr["measureid"];
                            job.noOfData1 = (int)dr["nod1"];
                            job.noOfData2 = (int)dr["nod2"];
                            job.increment = (int)dr["increment"];
                            job.valueTypeid = (int)dr["valuetypeid"];
                            // The duplicateaction column must hold exactly one character;
                            // char.Parse throws otherwise.
                            job.duplicateaction = char.Parse((string)dr["duplicateaction"]);
                            cont = true;
                            break;
                        }
                    }
                }
                else
                {
                    cont = true;
                    break;
                }
            }
            return job;
        }
 
        /// <summary>
        /// Writes each measurement in the result as one row keyed by date, pair, measure, value
        /// type and window length. Any existing row is deleted first, so a rerun replaces the value
        /// rather than adding a second row. A result with two measurements issues four statements.
        /// </summary>
        public void UpdateResult(Pair pair, CalculationResult result, DateTime sDate, int nod)
        {
            // Dates and numbers are written in en-US, whatever the current culture.
            CultureInfo ci = new CultureInfo("en-us");
            string sd = sDate.ToString("d", ci);

            if (conn.State == ConnectionState.Closed) conn.Open();
            foreach (Measurement m in result.Keys)
            {
                cmd.CommandText = "delete from result where resultdate='" + sd + "' and resultpairid=" + pair.Id + 
                    " and resultmeasureid=" + (int)m + " and resultvaluetypeid=" + (int)result.valueType + " and resultdays=" + nod;
                cmd.ExecuteNonQuery();
                cmd.CommandText = "insert into result (resultdate,resultpairid,resultmeasureid,resultvaluetypeid,resultdays,resultvalue,resultdatapoints) values ('" + 
                    sd + "'," + pair.Id + "," + (int)m + "," + (int)result.valueType + "," + nod + "," + result[m].ToString(ci) + "," + result.DataPoints + ")";
                cmd.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// Claims one queued job and computes it: for every date of the pair's value pairs within
        /// the job's range and every window noOfData1, noOfData1+increment, ... up to noOfData2,
        /// the result goes to UpdateResult; then the job is marked done. A job that throws is
        /// reported and left unfinished. Returns false when no job was claimed.
        /// </summary>
        public bool DoNextJob()
        {
            Job job = new Job();
            try
            {
                job = GetJob();
                // Nothing was claimed, so nothing was changed in the queue.
                if (job.jobId == 0) return false;
                Pair pair;
                // The agent's pairs, series and shared commands are used by one worker at a time.
                lock (agent)
                {
                    pair = agent.GetPair(job.pairid);
                    // A pair added after the agent last loaded its pairs is picked up by one
                    // refresh. If it is still missing, the next line throws and the job is
                    // reported as an error.
                    if (pair == null)
                    {
                        agent.RefreshPairs();
                        pair = agent.GetPair(job.pairid);
                    }
                    pair.RefreshData(agent.Data);
                }
                MeasureCollection measures = new MeasureCollection();
                measures.Add((Measurement)job.measure);
                foreach (DateTime d in pair.GetValuePairs().Keys)
                {
                    if (d < job.startDate || d > job.endDate) continue;
                    // Windows run from noOfData1 up to noOfData2 in steps of increment: 20, 60 and
                    // 20 give windows of 20, 40 and 60.
                    for (int n = job.noOfData1; n <= job.noOfData2; n += job.increment)
                    {
                        CalculationResult result = pair.Calculate(measures, (ValueType)job.valueTypeid, d, n);
                        // A result flagged as an error writes nothing for that date and window.
                        if (!result.isError) UpdateResult(pair, result, d, n);
                    }
                }
                JobDone(job);
            }
            catch (Exception e)
            {
                // The job keeps its agentid, taskid and claim time but gets no finish time, so
                // GetJob will not hand it out again until the finalizer releases it.
                TaskMessageEventArgs ea = new TaskMessageEventArgs(agent, Id, "Task " + Id + " job " + job.jobId + " error: " + e.Message);
                if (TaskMessage != null) TaskMessage(this, ea);
            }
            // This is true after an error as well, whenever a job was claimed, so a caller looping
            // until false moves on to the next job.
            return job.jobId != 0;
        }

        /// <summary>
        /// Only finishtime is set. The claim columns stay, which keeps the job out of GetJob's
        /// queue and out of the finalizer's release.
        /// </summary>
        public void JobDone(Job job)
        {
            if (conn.State == ConnectionState.Closed) conn.Open();
            cmd.CommandText = "update job set finishtime='" + DateTime.Now.ToString(new CultureInfo("en-us")) + "' where jobid=" + job.jobId;
            cmd.ExecuteNonQuery();
        }

    }
}
