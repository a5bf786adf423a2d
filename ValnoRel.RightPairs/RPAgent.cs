/*
 * Works against two SQL Server databases: one holds pairs, results, jobs and agent rows, and the
 * other holds instruments and dated values as described by the first value-data entry of the
 * configuration. The constructor opens a long-lived connection to each, registers this agent and
 * reads back its id. Instruments, pairs and data series are cached in collections that load on
 * first property access and reload through the Refresh methods; value data is loaded for the codes
 * found in the pairs. Most reads open their own short-lived connection, while inserts, deletes,
 * job and status calls reuse two shared commands bound to the long-lived connections. Progress and
 * errors go out through the AgentMessage event.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using ValnoRel.RightPairs.Config;
namespace ValnoRel.RightPairs
{
	public class RPAgent
	{
		public delegate void AgentMessageEventHandler(object sender, AgentMessageEventArgs e);
		/// <summary>
		/// Opened once in the constructor and bound to cmdRp; the methods that use cmdRp rely on it
		/// staying open.
		/// </summary>
		SqlConnection rpConn = null;
		/// <summary>
		/// Bound to cmdData; GetDataSeries reopens it if it has been closed.
		/// </summary>
		SqlConnection dataConn = null;
		XmlDocument doc = null;
		public ValueData valueData;
		ValueTable valueTable;
		InstTable instTable;
		public RPConfig config;
		/// <summary>
		/// Null while nobody subscribes, which is why every raise checks it first.
		/// </summary>
		private AgentMessageEventHandler AgentMessageEvent;
		string csRightPairs;
		string strGetData;
		public int Id;
		public bool isProjectModified = false;
		/// <summary>
		/// Shared by every data-side write and by GetDataSeries; each caller overwrites CommandText
		/// before running it.
		/// </summary>
		SqlCommand cmdData = new SqlCommand();
		SqlCommand cmdRp = new SqlCommand();
		string csData="";
		/// <summary>
		/// Every date written into SQL text is formatted with this culture, so short dates are
		/// month first, such as 2/3/ followed by the year for day 3 of month 2.
		/// </summary>
		CultureInfo ci = new CultureInfo("en-us");
		public RPAgent(XmlDocument setupDoc)
		{
			config = new RPConfig(setupDoc);
			csRightPairs = config.Rpdb.connectionString;
			// Only the first configured value-data entry is used; with none, the constructor
			// throws a configuration error.
			IEnumerator e = config.ValueDatas.Keys.GetEnumerator();
			if(e.MoveNext())
			{
				string s = (string)e.Current;
				valueData = config.ValueDatas[s];
				valueTable = valueData.valueTable;
				instTable = valueData.instTable;
				csData = valueData.connectionString;
				strGetData = "select "+valueTable.dateField.name+","+valueTable.valueField.name+" from "+valueTable.name+" where "+valueTable.codeField.name+"=@code order by "+valueTable.dateField.name+" desc";

				DateTime dt = System.DateTime.Now;
				rpConn = GetRpConn();
				if(rpConn==null)
				{
					throw new Exception("RightPairs database connection error!");
				}
				dataConn = GetDataConn();
				// The first connection is closed here so a failed second connection does not leave
				// it open.
				if(dataConn==null)
				{
					rpConn.Close();
					throw new Exception("Data database connection error!");
				}
				cmdRp.Connection = rpConn;
				cmdData.Connection = dataConn;
				// Start time and machine name are written as text and then used to find the new
				// row's id, so both statements must format the time with the same culture.
				cmdRp.CommandText = "insert into agent (agentmachine,agentstarttime,agentlastactive,agentisactive) values ('"+System.Environment.MachineName+"','"+dt.ToString(ci)+"','"+dt.ToString(ci)+"',1)";
				cmdRp.ExecuteNonQuery();
				cmdRp.CommandText = "select agentid from agent where agentstarttime='"+dt.ToString(ci)+"' and agentmachine='"+System.Environment.MachineName+"'";
				Id = (int)cmdRp.ExecuteScalar();
				doc = setupDoc;
			}
			else
				throw new Exception("RightPairs Configuration Error!");
		}
		public event AgentMessageEventHandler AgentMessage
		{
			// The accessors lock on the instance, so subscribing and unsubscribing from several
			// threads do not lose handlers.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				AgentMessageEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				AgentMessageEvent -= value;
			}
		}
		public int AddInst(Ticker ticker)
		{
			return AddInst(ticker.Code,ticker.Name);
		}
		/// <summary>
		/// Returns the affected row count, which is 1 on success, or 0 when the insert throws for
		/// any reason. A null code or name is stored as an empty string.
		/// </summary>
		public int AddInst(string code,string name)
		{
			string s = "insert into "+valueData.instTable.name+" ("+valueData.instTable.codeField+","+valueData.instTable.nameField+") values (@code,@name)";
			cmdData.CommandText = s;
			cmdData.Parameters.Clear();
			cmdData.Parameters.AddWithValue("@code",code ?? "");
			cmdData.Parameters.AddWithValue("@name",name ?? "");
			try
			{
				return cmdData.ExecuteNonQuery();
			}
			catch(Exception)
			{
				return 0;
			}
			
		}
		/// <summary>
		/// An unknown code returns 0 without touching the database; GetInst loads the instrument
		/// list on first use.
		/// </summary>
		public int DeleteQuote(string code)
		{
			Inst i = GetInst(code);
			if(i==null)
				return 0;
			else
				return DeleteQuote(i);
		}
		/// <summary>
		/// Removes every stored value for the instrument's code. A failure is reported through
		/// AgentMessage and counted as 0 rows.
		/// </summary>
		public int DeleteQuote(Inst inst)
		{
			string commandText = "delete from "+valueTable.name+" where "+valueTable.codeField+"=@code";

			cmdData.CommandText = commandText;
			cmdData.Parameters.Clear();
			cmdData.Parameters.AddWithValue("@code",inst.Code ?? "");
			try
			{
				return cmdData.ExecuteNonQuery();
			}
			catch(Exception innerE)
			{
				AgentMessageEventArgs me = new AgentMessageEventArgs(this,"AddQuote error: "+innerE.Message);
				if(AgentMessageEvent!=null)
					AgentMessageEvent(this,me);
				return 0;
			}
		}
		/// <summary>
		/// Same lookup as the single-code overload: an unknown code deletes nothing and returns 0.
		/// </summary>
		public int DeleteQuote(string code, DateTime startDate, DateTime endDate)
		{
			Inst i = GetInst(code);
			if(i==null)
				return 0;
			else
				return DeleteQuote(i,startDate,endDate);
		}
		/// <summary>
		/// Both date bounds are inclusive. They are written as en-US short-date text, month first.
		/// </summary>
		public int DeleteQuote(Inst inst , DateTime startDate, DateTime endDate)
		{
			string commandText = "delete from "+valueTable.name+" where "+valueTable.codeField+"=@code and "+valueTable.dateField+">='"+startDate.ToString("d",ci)+"' and "+valueTable.dateField+"<='"+endDate.ToString("d",ci)+"'";

			cmdData.CommandText = commandText;
			cmdData.Parameters.Clear();
			cmdData.Parameters.AddWithValue("@code",inst.Code ?? "");
			try
			{
				return cmdData.ExecuteNonQuery();
			}
			catch(Exception innerE)
			{
				AgentMessageEventArgs me = new AgentMessageEventArgs(this,"AddQuote error: "+innerE.Message);
				if(AgentMessageEvent!=null)
					AgentMessageEvent(this,me);
				return 0;
			}
		}
		/// <summary>
		/// Returns 0 for a code missing from the cached instrument list.
		/// </summary>
		public int AddQuote(string code, DateTime date, double value)
		{
			Inst i = GetInst(code);
			if(i==null)
				return 0;
			else
				return AddQuote(i,date,value);
		}
		public int AddQuote(Inst inst, DateTime date, double value)
		{
			// The date is written as short-date text, so any time part is dropped before it
			// reaches the table.
			string commandText = "insert into "+valueData.valueTable.name+" ("+valueData.valueTable.codeField+","+valueTable.dateField+","+valueTable.valueField+")  values (@code,'"+date.ToString("d",ci)+"',@value)";
			cmdData.CommandText = commandText;
			cmdData.Parameters.Clear();
			cmdData.Parameters.AddWithValue("@code",inst.Code ?? "");
			cmdData.Parameters.AddWithValue("@value",value);
			try
			{
				return cmdData.ExecuteNonQuery();
			}
			catch(Exception innerE)
			{
				AgentMessageEventArgs me = new AgentMessageEventArgs(this,"AddQuote error: "+innerE.Message);
				if(AgentMessageEvent!=null)
					AgentMessageEvent(this,me);
				return 0;
			}
		}
		/// <summary>
		/// Each call returns a new open connection that the caller must close, or null after
		/// sending a message when opening fails.
		/// </summary>
		public SqlConnection GetRpConn()
		{
			try
			{
				SqlConnection rpCon = new SqlConnection(csRightPairs);
				rpCon.Open();
				return rpCon;
			}
			catch
			{
				SendMessage("Error when try to connect to RightPairs Database.");
				return null;
			}
		}
		/// <summary>
		/// Does nothing when there are no subscribers.
		/// </summary>
		public void SendMessage(string msg)
		{
			if(AgentMessageEvent!=null)
			{
				AgentMessageEventArgs me = new AgentMessageEventArgs(this,msg);
				AgentMessageEvent(this,me);
			}
		}
		/// <summary>
		/// Opens a new connection from the value-data connection string; on failure it sends a
		/// message and returns null.
		/// </summary>
		public SqlConnection GetDataConn()
		{
			try
			{
				SqlConnection datacon = new SqlConnection(csData);
				datacon.Open();
				return datacon;
			}
			catch
			{
				SendMessage("Error when try to connect to RightPairs Database.");
				return null;
			}
		}

		/// <summary>
		/// These caches stay null until first read through their properties, which then load them.
		/// </summary>
		private InstList m_Insts=null;
		private DataSeriesCollection m_Data=null;
		private PairCollection m_pairs=null;
		public InstList Insts
		{
			get
			{
				if(m_Insts==null)
					RefreshInsts();
				return m_Insts;
			}
		}
		public DataSeriesCollection Data
		{
			get
			{
				if(m_Data==null)
					RefreshValueData();
				return m_Data;
			}
		}
		/// <summary>
		/// Saves the configuration as XML; the cached instruments, pairs and data are not part of
		/// the file.
		/// </summary>
		public void SaveProject(string fileName)
		{
			XmlDocument xd = config.ToXml();
			xd.Save(fileName);
		}
		public PairCollection pairs
		{
			get
			{
				if(m_pairs==null)
					RefreshPairs();
				return  m_pairs;
			}
		}
		/// <summary>
		/// The existing collection is cleared and refilled, so references held by callers see the
		/// new contents.
		/// </summary>
		public void RefreshValueData()
		{
			if(m_Data==null)
				m_Data = new DataSeriesCollection(this);
			m_Data.Clear();
			AgentMessageEventArgs me = new AgentMessageEventArgs(this,"Getting Data Series...");
			if(AgentMessageEvent!=null)
				AgentMessageEvent(this,me);
			// Reading pairs may load the pair list first, so data is only fetched for codes that
			// appear in some pair.
			StringCollection sc = this.pairs.GetCodeList();
			int total = sc.Count;
			int i=0;
			foreach(string s in sc)
			{
				// One message object is reused and only its text changes; for three codes the
				// steps read 1/3, 2/3, 3/3.
				me.Message = "Getting Data Series "+s+", "+(++i)+"/"+total;
				if(AgentMessageEvent!=null)
					AgentMessageEvent(this,me);
				// Data is already non-null at this point, so this returns the collection being
				// filled and does not recurse. A code shared by several pairs is fetched once. A
				// failed fetch stores null for that code.
				if(!Data.ContainsKey(s))
				{
					DataSeries ds = GetDataSeries(s);
					m_Data.Add(s,ds);
				}
			}
		}
		/// <summary>
		/// Reads instrument rows through the price database connection, where the value data setup
		/// keeps the instrument table. A duplicate code throws from Add.
		/// </summary>
		public void RefreshInsts()
		{
			if(m_Insts==null)
				m_Insts = new InstList();
			m_Insts.Clear();
			SqlConnection instCon = GetDataConn();
			SqlCommand scInst = new SqlCommand();
			scInst.Connection = instCon;
			scInst.CommandText = instTable.GetSelectString();
			AgentMessageEventArgs me = new AgentMessageEventArgs(this,"Getting Inst List...");
			if(AgentMessageEvent!=null)
				AgentMessageEvent(this,me);
			SqlDataReader sdr = scInst.ExecuteReader();
			while(sdr.Read())
			{
				// Both columns are cast straight to string, so a database null in either column
				// throws.
				Inst inst = new Inst(this,(string)sdr[instTable.codeField.name],(string)sdr[instTable.nameField.name]);
				m_Insts.Add((string)sdr[instTable.codeField.name],inst);
			}
			sdr.Close();
			instCon.Close();
			instCon.Dispose();
			scInst.Dispose();

		}
		/// <summary>
		/// Loads every pair, active or not, keyed by pairid; lastcalc and isactive are cast
		/// directly, so null columns throw.
		/// </summary>
		public void RefreshPairs()
		{
			if(m_pairs==null)
				m_pairs = new PairCollection();
			m_pairs.Clear();
			string sql = "select * from pairs";
			SqlConnection rpCon = GetRpConn();
			SqlCommand rpCmd = new SqlCommand();
			rpCmd.Connection = rpCon;
			rpCmd.CommandText = sql;
			AgentMessageEventArgs me = new AgentMessageEventArgs(this,"Reading pairs...");
			if(AgentMessageEvent!=null)
				AgentMessageEvent(this,me);

			SqlDataReader ddr = rpCmd.ExecuteReader();
			while(ddr.Read())
			{
				Pair pair = new Pair(this,(int)ddr["pairid"],(string)ddr["inst1"],(string)ddr["inst2"],(bool)ddr["isactive"],(DateTime)ddr["lastcalc"]);
				m_pairs.Add((int)ddr["pairid"],pair);
			}
			ddr.Close();
			
			rpCon.Close();
			rpCon.Dispose();
			rpCmd.Dispose();
			
		}

		/// <summary>
		/// Pairs are read first because RefreshValueData takes its code list from them.
		/// </summary>
		public void RefreshData()
		{
			RefreshPairs();
			RefreshValueData();
			RefreshInsts();
		}

		/// <summary>
		/// Each row is labelled with the measureid passed.
		/// </summary>
		public PairMeasurementCollection GetResult(Pair pair, DateTime date, int noOfData, int measureid, int valuetypeid)
		{
			// Matches one pair, one date compared as short-date text, one window length, one
			// measure and one value type. When nothing matches, an empty collection is returned.
			SqlConnection rpCon = GetRpConn();
			SqlCommand rpCmd = new SqlCommand();
			rpCmd.Connection = rpCon;
			PairMeasurementCollection pmc = new PairMeasurementCollection();

			string sql = "select resultvalue from  result where resultpairid="+pair.Id;
			sql+=" and resultdate = '"+date.ToString("d",ci)+"' and resultdays ="+noOfData;
			sql+=" and resultmeasureid="+measureid+" and resultvaluetypeid="+valuetypeid;
			
			rpCmd.CommandText = sql;

			SqlDataReader ddr = rpCmd.ExecuteReader();
			
			while(ddr.Read())
			{
				PairMeasurement pmt = new PairMeasurement(pair,date,(Measurement)measureid,noOfData,(double)ddr["resultvalue"]);
				pmc.Add(pmt);
			}
			rpCon.Close();
			rpCon.Dispose();
			rpCmd.Dispose();
			return pmc;
		}

		/// <summary>
		/// codeFilter is passed unchanged as a LIKE pattern, so wildcards come from the caller; an
		/// empty string means no code filter. Rows are the maxRecords highest values, with both
		/// date and length ranges inclusive.
		/// </summary>
		public PairMeasurementCollection GetResult(string codeFilter,DateTime minDate, DateTime maxDate, int noOfData1, int noOfData2, int maxRecords ,Measurement measureid, ValueType valueTypeid)
		{
			SqlConnection rpCon = GetRpConn();
			SqlCommand rpCmd = new SqlCommand();
			rpCmd.Connection = rpCon;
			PairMeasurementCollection pmc = new PairMeasurementCollection();

			string sql = "select top "+maxRecords+" inst1, inst2, resultdate, resultdays, resultvalue from  result,pairs where resultpairid=pairid and";
			if(codeFilter.Length>0)
			{
				sql+=" (inst1 like @filter or inst2 like @filter) and ";
				rpCmd.Parameters.AddWithValue("@filter",codeFilter);
			}
			sql+=" resultdate >= '"+minDate.ToString("d",ci)+"' and resultdate <='"+maxDate.ToString("d",ci)+"' ";
			sql+=" and resultdays >="+noOfData1+" and resultdays<="+noOfData2;
			sql+=" and resultmeasureid="+(int)measureid+" and resultvaluetypeid="+(int)valueTypeid+ " order by resultvalue desc";
			
			rpCmd.CommandText = sql;

			SqlDataReader ddr = rpCmd.ExecuteReader();
			
			while(ddr.Read())
			{
				// Each row costs one more query to resolve its pair; GetPair throws when the codes
				// have no pair row and returns null when the pair is not in the cached list.
				Pair pair = GetPair((string)ddr["inst1"],(string)ddr["inst2"]);
				PairMeasurement pmt = new PairMeasurement(pair,(DateTime)ddr["resultdate"],measureid,(int)ddr["resultdays"],(double)ddr["resultvalue"]);
				pmc.Add(pmt);
			}
			rpCon.Close();
			rpCon.Dispose();
			rpCmd.Dispose();
			return pmc;
		}

		/// <summary>
		/// Rows are dates and columns are window lengths. For example, minDate 1 Jan to maxDate 11
		/// Jan gives maxX 11, covering 1 to 11 Jan, and nod 20..22 gives maxY 3. A result with a
		/// time part has no row index and throws.
		/// </summary>
		public PairMeasurementMatrix GetResultMatrix(Pair pair, DateTime minDate, DateTime maxDate, int noOfData1, int noOfData2)
		{
			SqlConnection rpCon = GetRpConn();
			SqlCommand rpCmd = new SqlCommand();
			rpCmd.Connection = rpCon;
			TimeSpan ts = maxDate - minDate;
			int maxX = ts.Days+1;
			// noOfData2 must be at least noOfData1: when it is one less, the matrix has no
			// columns, and when it is lower, the array size is negative and throws.
			int maxY = noOfData2-noOfData1+1;
			PairMeasurementMatrix pmm= new PairMeasurementMatrix(maxX,maxY,pair);
			Object[] dates = new object[maxX];
			Object[] days = new object[maxY]; 
			//prepare dates and days
			Dictionary<DateTime,int> dateIndexes = new Dictionary<DateTime, int>();
			for(int i=0;i<maxX;i++)
			{
				DateTime date = minDate.AddDays(i);
				dates[i] = date;
				dateIndexes.Add(date,i);
			}
			pmm.xLabel = dates;
			Dictionary<int,int> dayIndexes = new Dictionary<int, int>();
			for(int i=0;i<maxY;i++)
			{
				int day = noOfData1+i;
				days[i] = day;
				dayIndexes.Add(day,i);
			}
			pmm.yLabel = days;
			//prepare sql
			string wherePart=" where resultpairid="+pair.Id;
			wherePart+=" and resultdate >= '"+minDate.ToString("d",ci)+"' and resultdate <='"+maxDate.ToString("d",ci)+"' " ;
			wherePart+=" and resultdays >="+noOfData1+" and resultdays<="+noOfData2;
			string sql = "select * from result "+wherePart+" order by resultdate,resultdays";
			rpCmd.CommandText = sql;

			SqlDataReader ddr = rpCmd.ExecuteReader();
			
			while(ddr.Read())
			{
				DateTime date = (DateTime)ddr["resultdate"];
				int day = (int)ddr["resultdays"];
				// Lookups throw KeyNotFoundException for a date or length with no index.
				int row = dateIndexes[date];
				int col = dayIndexes[day];
				pmm.SetValue(row,col,(double)ddr["resultvalue"]);
			}
			rpCon.Close();
			rpCon.Dispose();
			rpCmd.Dispose();
			return pmm;
		}


		public int AddJob(Measurement measure,int valuetype, char duplicateaction, DateTime startDate, DateTime endDate, int noOfData1, int noOfData2, int increment)
		{
			// One insert...select adds a job row for each active pair, so the returned count
			// equals the number of active pairs.
			cmdRp.CommandText = "insert into job (pairid,measureid,valuetypeid,duplicateaction,startdate,enddate,nod1,nod2,increment) select pairid,1,"+valuetype+",'"+duplicateaction+"','"+startDate.ToString("d",ci)+"','"+endDate.ToString("d",ci)+"',"+noOfData1+","+noOfData2+","+increment+" from pairs where isactive=1";
			return cmdRp.ExecuteNonQuery();
		}

		public Pair GetPair(string inst1, string inst2)
		{
			string s1;
			string s2;
			// The smaller code goes first, the order AddPair stores, so passing B then A looks up
			// inst1 A and inst2 B.
			if(inst1.CompareTo(inst2)<0)
			{
				s1=inst1;
				s2=inst2;
			}
			else
			{
				s1=inst2;
				s2=inst1;
			}
			SqlConnection conn = GetRpConn();
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = conn;
			cmd.CommandText = "select pairid from pairs where inst1=@inst1 and inst2=@inst2";
			cmd.Parameters.AddWithValue("@inst1",s1 ?? "");
			cmd.Parameters.AddWithValue("@inst2",s2 ?? "");
			object o = cmd.ExecuteScalar();
			conn.Close();
			conn.Dispose();
			if(o==null)
			{
				throw new DataException("Pair "+s1+"/"+s2+" in pairs");
			}
			// The id is resolved through the cached pair list, so a pair stored after the last
			// RefreshPairs comes back null.
			return GetPair((int)o);
		}
		public Pair GetPair(int pairid)
		{
			if(this.pairs.ContainsKey(pairid))
				return this.pairs[pairid];
			else return null;
		}
		public void AddPair(Inst inst1, Inst inst2, string msg)
		{
			string s1=inst1.Code;
			string s2=inst2.Code;
			// Codes are ordered the same way GetPair expects, so each unordered pair has one
			// stored form.
			if(inst1.Code.CompareTo(inst2.Code)>0)
			{
				s1=inst2.Code;
				s2=inst1.Code;
			}
		
			cmdRp.CommandText = "insert into pairs (inst1,inst2) values (@inst1,@inst2)";
			cmdRp.Parameters.Clear();
			cmdRp.Parameters.AddWithValue("@inst1",s1 ?? "");
			cmdRp.Parameters.AddWithValue("@inst2",s2 ?? "");
			try
			{
				cmdRp.ExecuteNonQuery();
				AgentMessageEventArgs me = new AgentMessageEventArgs(this,"Pair "+s1+"/"+s2+" added."+msg);
				if(AgentMessageEvent!=null)
					AgentMessageEvent(this,me);
			}
			catch(Exception)
			{
				// Any insert failure, such as the pair already existing, is taken to mean the row
				// is there; it is reactivated with the parameters still set from the insert.
				cmdRp.CommandText = "update pairs set isactive=1 where inst1=@inst1 and inst2=@inst2";
				cmdRp.ExecuteNonQuery();
				SendMessage("Pair "+s1+"/"+s2+" activated."+msg);
			}
		}
		public void AddPair(string inst1, string inst2, string msg)
		{
			Inst i1 = GetInst(inst1);
			Inst i2 = GetInst(inst2);
			// If either code is unknown, nothing is stored and no message is sent.
			if((i1!=null)&(i2!=null))
			AddPair(i1,i2,msg);
		}
		public void AddCrossPairs(InstList insts)
		{
			// Each unordered pair is visited once through the s1<s2 test; four instruments give
			// 4*3/2 = 6.
			int total = insts.Count*(insts.Count-1)/2;
			int cur = 0;
			foreach(string s1 in insts.Keys)
			{
				foreach(string s2 in insts.Keys)
				{
					if(s1.CompareTo(s2)<0)
						AddPair(s1,s2," "+(++cur)+"/"+total);
				}
			}
		}
		public InstDateValueCollection GetLastDateValues()
		{
			SqlConnection conn = GetDataConn();
			SqlCommand cmd = new SqlCommand();
			InstDateValueCollection idvc = new InstDateValueCollection();

			// The left join keeps instruments that have no values, and the where clause keeps only
			// each code's rows at its latest date.
			string sql = "select "+valueData.instTable.codeField+" code,"+valueTable.dateField+" date,"+valueTable.valueField+" value";
			sql+=" from "+valueData.instTable.name+" left outer join "+valueTable.name+" d1 on "+valueData.instTable.name+"."+valueData.instTable.codeField+" = d1."+valueTable.codeField;
			sql+=" where (d1."+valueTable.dateField+" is null or d1."+valueTable.dateField+" in (select max("+valueTable.dateField+") from "+valueTable.name+" d2 where d2."+valueTable.codeField+"=d1."+valueTable.codeField+"))";
			sql+=" order by "+valueTable.codeField;
			cmd.CommandText = sql;
			cmd.Connection = conn;
			SqlDataReader sdr = cmd.ExecuteReader();
			while(sdr.Read())
			{
				Inst inst = this.GetInst((string)sdr["code"]);
				InstDateValue idv = new InstDateValue();
				idv.inst = inst;
				if(sdr["date"]!=DBNull.Value)
				{
					idv.date = (DateTime)sdr["date"]; 
					idv.value = (double)sdr["value"];
				}
				else
				{
					// An instrument with no values gets a fixed early date and a value of 0 in
					// place of nulls.
					idv.date = new DateTime(1900,1,1);
					idv.value = 0;
				}
				idvc.Add(inst.Code,idv);
			}
			cmd.Dispose();
			conn.Dispose();
			return idvc;
		}
		/// <summary>
		/// Loads the instrument list on first call; an unknown code gives null.
		/// </summary>
		public Inst GetInst(string code)
		{
			if(Insts.ContainsKey(code))
				return Insts[code];
			else 
				return null;
		}
		public DataSeries GetDataSeries(string code)
		{
			try
			{
				DataSeries ds = new DataSeries();
				// The shared data connection is reopened if closed, because cmdData runs on it.
				if(dataConn.State==ConnectionState.Closed)
					dataConn.Open();
				cmdData.Connection = dataConn;
				cmdData.CommandText = strGetData;
				SqlParameter paramCode = new SqlParameter("code",code);
				cmdData.Parameters.Clear();
				cmdData.Parameters.Add(paramCode);
				SqlDataAdapter sda = new SqlDataAdapter(cmdData);
				DataSet dataSet = new DataSet();
				sda.Fill(dataSet);
				if(dataSet.Tables.Count>0)
				{
					// A result with any other column count yields an empty series and no error.
					if(dataSet.Tables[0].Columns.Count==2)
					{
						foreach(DataRow dr in dataSet.Tables[0].Rows)
						{
							DateTime d = (DateTime)dr[0];
							double value = (double)dr[1];
							// Rows arrive newest first; if a date repeats, the first row read for
							// it is kept.
							if(!ds.ContainsKey(d))
								ds.Add(d,value);
						}
					}
				}

				return ds;
			}
			catch(Exception)
			{
				this.SendMessage("Error occur when getting data. Check valueData section in project file.");
				return null;
			}
		}
		public PairCollection GetPairList()
		{
			return GetPairList(true);
		}
		/// <summary>
		/// With activeOnly false this is a copy of the whole cached pair list.
		/// </summary>
		public PairCollection GetPairList(bool activeOnly)
		{
            PairCollection plc = new PairCollection();
			foreach(Pair p in pairs.Values)
			{
				if(!activeOnly || p.IsActive)
					plc.Add(p.Id,p);
			}
			return plc;
		}

		public RPDBStatus GetRPDBStatus()
		{
			RPDBStatus rpdbstatus = new RPDBStatus();
			// A job is waiting while it has no taskid and in progress once it has a taskid but no
			// finishtime.
			cmdRp.CommandText = "select count(*) from job where taskid is null";
			rpdbstatus.jobsWaiting = (int)cmdRp.ExecuteScalar();
			cmdRp.CommandText = "select count(*) from job where taskid is not null and finishtime is null";
			rpdbstatus.jobsDoing = (int)cmdRp.ExecuteScalar();
			rpdbstatus.valueName = valueData.Name;
			rpdbstatus.time = System.DateTime.Now;
			return rpdbstatus;
		}

		public void UpdateAgent()
		{
		    // Heartbeat: the time is stamped before the ten-minute sweep below, so this agent is
		    // never caught by its own sweep.
		    cmdRp.CommandText = "update agent set agentlastactive=getdate() where agentid="+this.Id;
		    cmdRp.ExecuteNonQuery();
		    // An agent marked inactive while it was silent is active again once it is heard.
		    cmdRp.CommandText = "update agent set agentisactive=1 where agentid=@agentid";
		    cmdRp.Parameters.Clear();
		    cmdRp.Parameters.AddWithValue("@agentid",this.Id);
		    cmdRp.ExecuteNonQuery();
		    // Agents silent for ten minutes or more are marked inactive.
		    cmdRp.CommandText = "update agent set agentisactive=0 where agentlastactive<=dateadd(minute,-10,getdate())";
		    cmdRp.ExecuteNonQuery();
            // Unfinished jobs held by agents that are no longer active get their agent, task and
            // calculation time cleared so they count as waiting again.
            cmdRp.CommandText = "update job set agentid=null, taskid=null, calctime=null where finishtime is null and agentid not in (select agentid from agent where agentisactive=1)";
		    cmdRp.ExecuteNonQuery();
		}
		
	}


}
