/*
 * Aligns two baskets' value series on their common dates and slices the aligned pairs into
 * windows. The constructor keeps only dates present in both series. GetValuePairs takes a run of
 * entries from a start date. GetXY turns the run ending at a given date into x and y arrays of
 * levels or of period-to-period returns.
 */
using System;
using System.Collections.Generic;
using ValnoRel.Mathematics;

namespace ValnoRel.RightPairs
{
    public class ValuePairCollection : SortedList<DateTime, ValuePair>
    {
        public ValuePairCollection()
        {
        }

        /// <summary>
        /// Dates missing from either series are dropped, so each entry carries both values.
        /// </summary>
        public ValuePairCollection(Basket b1, Basket b2, DataSeriesCollection data)
        {
            DataSeries s1 = data.GetBasketSeries(b1);
            DataSeries s2 = data.GetBasketSeries(b2);
            foreach (DateTime dt in s1.Keys)
            {
                if (s2.ContainsKey(dt))
                {
                    ValuePair vp = new ValuePair(s1[dt], s2[dt]);
                    Add(dt, vp);
                }
            }

        }

        /// <summary>
        /// Returns the first NoOfData entries dated on or after startDate, in date order, or fewer
        /// if the collection runs out.
        /// </summary>
        public ValuePairCollection GetValuePairs(DateTime startDate, int NoOfData)
        {
            ValuePairCollection ret = new ValuePairCollection();

            int c = 0;
            foreach (DateTime d in Keys)
            {
                if (c >= NoOfData) break;
                if (d >= startDate)
                {
                    ret.Add(d, this[d]);
                    c++;
                }
            }

            return ret;
        }

        /// <summary>
        /// Fills x and y with the noOfData entries ending at lastDate, in date order. It returns
        /// false, with the arrays left zero-filled, when lastDate is not a key (IndexOfKey gives
        /// -1) or fewer than noOfData entries lead up to it. Example: with 10 entries, lastDate at
        /// index 9 and noOfData 5, f is 5, entry 4 seeds the returns, and indices 5 to 9 fill the
        /// arrays.
        /// </summary>
        public bool GetXY(ValueType valueType, DateTime lastDate, int noOfData, out double[] x, out double[] y)
        {
            x = new double[noOfData];
            y = new double[noOfData];

            int endIndex = IndexOfKey(lastDate);

            if (endIndex < noOfData - 1)
                return false;

            int n = 0;
            int index = 0;
            int f = endIndex - noOfData + 1;
            DateTime firstDate = Keys[f > 0 ? f - 1 : 0];
            // The entry just before the window seeds the previous values; with f = 0 the first
            // return is log(1) = 0 or 0.
            double lastV1 = this[firstDate].Value1;
            double lastV2 = this[firstDate].Value2;

            foreach (DateTime dt in Keys)
            {
                if (index++ < f) continue;

                switch (valueType)
                {
                    case ValueType.Value:
                        x[n] = this[dt].Value1;
                        y[n++] = this[dt].Value2;
                        break;
                    case ValueType.LogarithmicReturn:
                        x[n] = System.Math.Log(this[dt].Value1 / lastV1);
                        y[n++] = System.Math.Log(this[dt].Value2 / lastV2);
                        break;
                    case ValueType.ArithmeticReturn:
                        x[n] = (this[dt].Value1 - lastV1) / lastV1;
                        y[n++] = (this[dt].Value2 - lastV2) / lastV2;
                        break;
                    default:
                        break;
                }
                lastV1 = this[dt].Value1;
                lastV2 = this[dt].Value2;

                // The window ends at endIndex, so this stops exactly at lastDate.
                if (n >= noOfData) break;
            }

            return true;
        }
    }

    public class ValuePair
    {
        public double Value1;
        public double Value2;

        public ValuePair(double v1, double v2)
        {
            Value1 = v1;
            Value2 = v2;
        }
    }

    public class DateCollection : List<DateTime>
    {
    }
}
