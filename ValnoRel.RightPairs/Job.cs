/*
 * Plain data holder for one job's settings in public fields; the constructor sets nothing, so
 * jobId starts at 0.
 */
using System;

namespace ValnoRel.RightPairs
{
	public class Job
	{
		public int pairid;
		public string inst1;
		public string inst2;
		public DateTime startDate;
		public DateTime endDate;
		public int valueTypeid;
		public int measure;
		public int noOfData1;
		public int noOfData2;
		public int increment;
		public char duplicateaction;
		public int jobId = 0;
		public Job()
		{
		}
	}
}
