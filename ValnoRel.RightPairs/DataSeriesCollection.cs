/*
 * Caches price series by code and builds weighted basket series over the dates that all member
 * series share. A series is fetched from the parent agent only the first time its code is
 * requested. GetBasketSeries loads every member through GetDataSeries before asking for common
 * dates, because GetCommonDates returns an empty set for any code not yet cached. The other
 * GetCommonDates overloads copy their key sets into one StringCollection and pass it to the
 * single-collection version.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ValnoRel.RightPairs
{
    public class DataSeriesCollection:Dictionary<string, DataSeries>
    {
        /// <summary>
        /// Supplies series that are not yet cached; it is set once, by the constructor.
        /// </summary>
        RPAgent agent;

        public DataSeriesCollection(RPAgent parentAgent)
        {
            agent = parentAgent;
        }


        #region Actions

        public DataSeries GetDataSeries(string code)
        {
            // The agent is called only on the first request for a code; later calls return the
            // cached series.
            if(!ContainsKey(code)) Add(code, agent.GetDataSeries(code));
            return this[code];
        }

        public DataSeries GetBasketSeries(Basket basket)
        {
            DataSeries basketSeries = new DataSeries();
            // Missing series are loaded before the common dates are taken.
            foreach (string code in basket.Keys) GetDataSeries(code);
            DateCollection commonDates = GetCommonDates(basket.Keys);
            foreach (DateTime date in commonDates)
            {
                double price = 0;
                foreach (string code in basket.Keys)
                {
                    // Weighted sum across members: for example, weights A=2 and B=-1 with prices
                    // 10 and 5 give 15 for that date.
                    price += this[code][date] * basket[code];
                }
                basketSeries.Add(date, price);
            }
            return basketSeries;
        }


        public DateCollection GetCommonDates(Dictionary<string, double>.KeyCollection keys1)
        {
            StringCollection keys = new StringCollection();
            foreach (string code in keys1)
            {
                keys.Add(code);
            }
            return GetCommonDates(keys);
        }

        public DateCollection GetCommonDates(Dictionary<string, double>.KeyCollection keys1, Dictionary<string, double>.KeyCollection keys2)
        {
            StringCollection keys = new StringCollection();
            foreach (string code in keys1)
            {
                keys.Add(code);
            }
            StringCollection keys_2 = new StringCollection();
            foreach (string code in keys2)
            {
                keys_2.Add(code);
            }
            return GetCommonDates(keys, keys_2);
        }

        public DateCollection GetCommonDates(StringCollection keys1, StringCollection keys2)
        {
            StringCollection keys = new StringCollection();
            string[] kk = new string[keys1.Count];
            keys1.CopyTo(kk, 0);
            keys.AddRange(kk);
            kk = new string[keys2.Count];
            keys2.CopyTo(kk, 0);
            // Both key sets are concatenated without removing duplicates; a repeated code only
            // repeats the same containment check.
            keys.AddRange(kk);
            return GetCommonDates(keys);

        }

        public DateCollection GetCommonDates(StringCollection keys)
        {
            DateCollection commonDates = new DateCollection();
            string main = "";
            foreach (string code in keys)
            {
                // A code that is not yet cached produces an empty result rather than being loaded.
                if (!ContainsKey(code)) return commonDates;
                // After the loop, main holds the last code; its dates drive the scan, so results
                // follow that series' key order.
                main = code;
            }
            DataSeries mainSeries = this[main];
            foreach (DateTime date in mainSeries.Keys)
            {
                StringEnumerator e = keys.GetEnumerator();
                bool allHasDate = true;
                // Stops at the first series that lacks the date.
                while (e.MoveNext() && allHasDate)
                {
                    string code = e.Current;
                    DataSeries series = this[code];
                    if (!series.ContainsKey(date)) allHasDate = false;
                }
                if (allHasDate) commonDates.Add(date);
            }
            return commonDates;
        }


        #endregion



    }
}
