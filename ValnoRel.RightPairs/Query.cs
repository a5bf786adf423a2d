/*
 * PairMeasurement records one measured value for a pair, together with its date, measure and data
 * count, and PairMeasurementCollection is a plain list of these records. Matrix holds a
 * two-dimensional grid of doubles with a label slot for each index on either axis. SetValue keeps
 * the minimum and maximum up to date as values are written. PairMeasurementMatrix adds a reference
 * to a pair.
 */
using System;
using System.Collections.Generic;

namespace ValnoRel.RightPairs
{
    public class PairMeasurement
    {
        public Pair Pair;
        public DateTime Date;
        public Measurement Measure;
        public int NoOfData;
        public double Value;

        public PairMeasurement(Pair pair, DateTime date, Measurement measure, int noOfData, double value)
        {
            Pair = pair;
            Date = date;
            Measure = measure;
            NoOfData = noOfData;
            Value = value;
        }
    }

    public class PairMeasurementCollection : List<PairMeasurement>
    {
    }

    /// <summary>
    /// Grid of values with axis labels and the running range of values set through SetValue.
    /// </summary>
    public class Matrix
    {
        /// <summary>
        /// Values written straight into this array bypass SetValue, so minValue and maxValue do not
        /// track them.
        /// </summary>
        public double[,] value;
        public object[] xLabel;
        public object[] yLabel;
        public double minValue;
        public double maxValue;

        /// <summary>
        /// minValue and maxValue start at 0, so the range always includes 0.
        /// </summary>
        public Matrix(int x, int y)
        {
            value = new double[x, y];
            // xLabel has one slot for each first index of value, and yLabel one for each second
            // index.
            xLabel = new object[x];
            yLabel = new object[y];
        }

        public void SetValue(int x, int y, double v)
        {
            // Writing -2 and then 5 gives a range of -2 to 5, while writing only 3 and 4 gives 0
            // to 4 because both bounds start at zero.
            if (v > maxValue) maxValue = v;
            if (v < minValue) minValue = v;
            value[x, y] = v;
        }
    }

    public class PairMeasurementMatrix : Matrix
    {
        public Pair pair;

        public PairMeasurementMatrix(int x, int y, Pair pairData) : base(x, y)
        {
            pair = pairData;
        }
        
    }
}
