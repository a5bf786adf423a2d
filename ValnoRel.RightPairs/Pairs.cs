/*
 * Pair combines two baskets, which it either builds from instrument codes through the agent or
 * receives ready-made. It pairs their series by date only when RefreshData is called. DataPoints,
 * GetValuePairs and Calculate all read the collection that RefreshData stores, so RefreshData must
 * run first; before that the field is null and those members throw. Calculate gets both covariance
 * and correlation from a single Calculation.Correlation call. PairCollection keys pairs by an
 * integer id and can list the distinct instrument codes they use.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ValnoRel.RightPairs
{
    /// <summary>
    /// Two single-instrument baskets plus the dated value pairs where both have data.
    /// </summary>
    public class Pair
    {
        public bool IsActive;
        public DateTime LastCalcTime;

        private int m_Id;
        private Basket basket1;
        private Basket basket2;

        private ValuePairCollection m_valuePairs;

        /// <summary>
        /// Builds a new Basket for each instrument code through the agent; the value pairs stay
        /// unset until RefreshData is called.
        /// </summary>
        public Pair(RPAgent agent, int id, string inst1, string inst2, bool isActive, DateTime lastCalc)
        {
            m_Id = id;
            basket1 = new Basket(agent, inst1);
            basket2 = new Basket(agent, inst2);

            IsActive = isActive;
            LastCalcTime = lastCalc;
        }

        /// <summary>
        /// Uses the given baskets as they are instead of building new ones; the value pairs stay
        /// unset until RefreshData is called.
        /// </summary>
        public Pair(RPAgent agent, int id, Basket b1, Basket b2, bool isActive, DateTime lastCalc)
        {
            m_Id = id;
            basket1 = b1;
            basket2 = b2;
            IsActive = isActive;
            LastCalcTime = lastCalc;
        }

        public string Description()
        {
            // Basket codes "A" and "B" give "A/B".
            return basket1.Code + "/" + basket2.Code;
        }

        /// <summary>
        /// Valid only after RefreshData has built the value pairs.
        /// </summary>
        public int DataPoints
        {
            get
            {
                return m_valuePairs.Count;
            }
        }

        /// <summary>
        /// Rebuilds the aligned pairs from the given series; dates present in only one basket are
        /// dropped.
        /// </summary>
        public void RefreshData(DataSeriesCollection data)
        {
            // Replaces the reference rather than updating in place, so a collection obtained
            // earlier from GetValuePairs() keeps its old contents.
            m_valuePairs = new ValuePairCollection(basket1, basket2, data);
        }

        public int Id
        {
            get
            {
                return m_Id;
            }
        }

        public Basket Basket1
        {
            get
            {
                return basket1;
            }
        }

        public Basket Basket2
        {
            get
            {
                return basket2;
            }
        }

        private ValuePairCollection valuePairs
        {
            get
            {
                return m_valuePairs;
            }
        }

        /// <summary>
        /// Returns the stored collection itself, so changes made through it alter this pair's data.
        /// </summary>
        public ValuePairCollection GetValuePairs() {
            return valuePairs;
        }

        public ValuePairCollection GetValuePairs(DateTime startDate, int noOfData)
        {
            // The collection does the windowing and returns a new collection of up to noOfData
            // entries dated from startDate on.
            return valuePairs.GetValuePairs(startDate, noOfData);
        }

        /// <summary>
        /// Only correlation and covariance are computed; any other requested measure is left out of
        /// the result.
        /// </summary>
        public CalculationResult Calculate(MeasureCollection measures, ValueType valueType, DateTime lastDate, int NoOfData)
        {
            // If neither measure is requested, this empty result is returned with its default
            // counts and flags.
            CalculationResult ret = new CalculationResult();

            if (measures.Contains(Measurement.Correlation) ||
                measures.Contains(Measurement.Covariance)
            )
            {
                double a, b;

                // Both measures come from this single call, and each is copied when the result
                // holds it, so a request for Covariance alone can still return Correlation.
                CalculationResult correlation = Calculation.Correlation(valuePairs, valueType, lastDate, NoOfData, out a, out b);
                if (correlation.ContainsKey(Measurement.Covariance)) ret.Add(Measurement.Covariance, correlation[Measurement.Covariance]);
                if (correlation.ContainsKey(Measurement.Correlation)) ret.Add(Measurement.Correlation, correlation[Measurement.Correlation]);  
                // The data count, value type and data-length flag are taken from the computation
                // rather than from the arguments.
                ret.DataPoints = correlation.DataPoints;
                ret.valueType = correlation.valueType;
                ret.isDataLengthError = correlation.isDataLengthError;
            }

            return ret;
        }
    }

    //Pairs container
    public class PairCollection : Dictionary<int, Pair> 
    {
        /// <summary>
        /// Distinct instrument codes over all pairs, in first-seen order.
        /// </summary>
        public StringCollection GetCodeList()
        {
            // Contains is a linear search, so duplicate codes across pairs are skipped; pairs A/B
            // and B/C give A, B, C.
            StringCollection ret = new StringCollection();

            foreach (Pair p in Values)
            {
                if (!ret.Contains(p.Basket1.Code)) ret.Add(p.Basket1.Code);
                if (!ret.Contains(p.Basket2.Code)) ret.Add(p.Basket2.Code);
            }

            return ret;
        }
    }
}
