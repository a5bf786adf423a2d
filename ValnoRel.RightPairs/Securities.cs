/*
 * Defines instruments keyed by code, baskets of instrument weights and date-sorted value series,
 * each a thin wrapper over a generic collection.
 */
using System;
using System.Collections.Generic;

namespace ValnoRel.RightPairs
{
    public class Inst
    {
        public string Code;
        public string Name;

        public Inst(RPAgent agent, string code, string name)
        {
            Code = code;
            Name = name;
        }

    }

    public class InstList : Dictionary<string, Inst>
    {
        /// <summary>
        /// Unlike TickerList.Add, this throws ArgumentException from Dictionary.Add when a code is
        /// already present.
        /// </summary>
        public void Add(InstList iList)
        {
            foreach (Inst i in iList.Values)
            {
                Add(i.Code, i);
            }
        }
    }
    
    public class Basket : Dictionary<string, double>
    {
        private string code;
        /// <summary>
        /// A new basket holds only its own instrument at weight 1, so TotalWeight starts at 1;
        /// adding B at 0.5 raises it to 1.5.
        /// </summary>
        public Basket(RPAgent agent, string instCode)
        {
            code = instCode;
            Add(instCode, 1);
        }

        public string Code
        {
            get
            {
                return code;
            }
        }

        public double TotalWeight
        {
            get
            {
                double ret=0;
                foreach (string key in Keys)
                {
                    ret += this[key];
                }
                return ret;
            }
        }
    }

    public class DataPoint
    {
        public DateTime Time;
        public double Value;
    }

    public class DataSeries : SortedList<DateTime, double>
    {

        /// <summary>
        /// SortedList.Add throws when a second point has the same time.
        /// </summary>
        public void Add(DataPoint dp)
        {
            Add(dp.Time, dp.Value);
        }
    }
}
