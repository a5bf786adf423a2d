/*
 * Tests the in-memory calculation types on hand-made daily series starting at D0: A doubles from 1
 * to 16, and B rises by 10 from 10 to 50. The tests cover lining up two baskets into value pairs,
 * window extraction per value type with GetXY, Correlation and Pair.Calculate results, weighted
 * basket sums on common dates, and loading a missing series through an agent.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Xunit;

namespace ValnoRel.RightPairs.Tests
{
    public class CalculationTests
    {
        static readonly DateTime D0 = new DateTime(2026, 1, 1);

        static DataSeries Series(params double[] values)
        {
            DataSeries ds = new DataSeries();
            for (int i = 0; i < values.Length; i++) ds.Add(D0.AddDays(i), values[i]);
            return ds;
        }

        static DataSeriesCollection Data()
        {
            // With a null agent, every series has to be added by hand; the last test passes an
            // agent instead.
            DataSeriesCollection data = new DataSeriesCollection(null);
            data.Add("A", Series(1, 2, 4, 8, 16));
            data.Add("B", Series(10, 20, 30, 40, 50));
            return data;
        }

        static Pair PairAB()
        {
            // The pair uses id 1, codes A and B, and is active; RefreshData gives it the series
            // built above.
            Pair pair = new Pair(null, 1, "A", "B", true, D0);
            pair.RefreshData(Data());
            return pair;
        }

        [Fact]
        public void ValuePairsAlignTheBasketsAndWindowsTakeEntriesFromTheStartDate()
        {
            DataSeriesCollection data = Data();
            // Removing B's second day leaves 4 common dates. Since that day is gone, the 2-entry
            // window asked for from it begins at day 2.
            data["B"].Remove(D0.AddDays(1));
            ValuePairCollection vpc = new ValuePairCollection(new Basket(null, "A"), new Basket(null, "B"), data);
            Assert.Equal(4, vpc.Count);
            Assert.Equal(4, vpc[D0.AddDays(2)].Value1);
            Assert.Equal(30, vpc[D0.AddDays(2)].Value2);
            Assert.Equal(new[] { D0.AddDays(2), D0.AddDays(3) }, vpc.GetValuePairs(D0.AddDays(1), 2).Keys);
        }

        [Fact]
        public void GetXYTakesTheWindowEndingAtTheDateForEachValueType()
        {
            ValuePairCollection vpc = PairAB().GetValuePairs();
            double[] x, y;
            // A 3-entry Value window ending at day 4 gives A's 4, 8, 16 and B's 30, 40, 50.
            Assert.True(vpc.GetXY(ValueType.Value, D0.AddDays(4), 3, out x, out y));
            Assert.Equal(new double[] { 4, 8, 16 }, x);
            Assert.Equal(new double[] { 30, 40, 50 }, y);

            // Each return is taken against the entry before it, the first one too.
            Assert.True(vpc.GetXY(ValueType.LogarithmicReturn, D0.AddDays(4), 3, out x, out y));
            // Each A step doubles, so every x is ln 2; y[0] is day 2 against day 1, the entry just
            // before the window.
            Assert.All(x, v => Assert.Equal(Math.Log(2), v, 12));
            Assert.Equal(Math.Log(30.0 / 20), y[0], 12);
            Assert.True(vpc.GetXY(ValueType.ArithmeticReturn, D0.AddDays(3), 2, out x, out y));
            // For the 2-entry window ending at day 3, x is (4-2)/2 and (8-4)/4, both 1, and y[1]
            // is (40-30)/30.
            Assert.Equal(new double[] { 1, 1 }, x);
            Assert.Equal(10.0 / 30, y[1], 12);

            // A window from the first entry starts with a zero return.
            Assert.True(vpc.GetXY(ValueType.ArithmeticReturn, D0.AddDays(1), 2, out x, out y));
            // The first entry has no earlier value, so its return is 0; the next is (2-1)/1.
            Assert.Equal(new double[] { 0, 1 }, x);
        }

        [Fact]
        public void GetXYFailsWithoutEnoughEarlierDataOrForAnUnknownDate()
        {
            ValuePairCollection vpc = PairAB().GetValuePairs();
            double[] x, y;
            // A 3-entry window ending at day 1 has only 2 entries to use, and day 9 is not in the
            // collection.
            Assert.False(vpc.GetXY(ValueType.Value, D0.AddDays(1), 3, out x, out y));
            Assert.False(vpc.GetXY(ValueType.Value, D0.AddDays(9), 1, out x, out y));
        }

        [Fact]
        public void CorrelationReportsBothMeasuresOrTheDataLengthError()
        {
            ValuePairCollection vpc = PairAB().GetValuePairs();
            double cov, correl;
            // Five points from two series that both rise; both measures are set and match the out
            // values.
            CalculationResult r = Calculation.Correlation(vpc, ValueType.Value, D0.AddDays(4), 5, out cov, out correl);
            Assert.False(r.isError);
            Assert.Equal(5, r.DataPoints);
            Assert.Equal(correl, r[Measurement.Correlation]);
            Assert.Equal(cov, r[Measurement.Covariance]);
            Assert.InRange(correl, 0.9, 1);

            // A 5-entry window ending at day 2 has only 3 entries, so the result is a data-length
            // error with no measures and a correlation of 0.
            r = Calculation.Correlation(vpc, ValueType.Value, D0.AddDays(2), 5, out cov, out correl);
            Assert.True(r.isDataLengthError);
            Assert.Empty(r);
            Assert.Equal(0, correl);
        }

        [Fact]
        public void PairCalculateKeepsTheValueTypeDataPointsAndError()
        {
            Pair pair = PairAB();
            MeasureCollection measures = new MeasureCollection { Measurement.Correlation };
            CalculationResult r = pair.Calculate(measures, ValueType.LogarithmicReturn, D0.AddDays(4), 4);
            // Asking only for correlation still yields covariance; the value type and the 4 data
            // points are kept.
            Assert.Equal(new[] { Measurement.Covariance, Measurement.Correlation }, r.Keys.OrderBy(m => m).ToArray());
            Assert.Equal(ValueType.LogarithmicReturn, r.valueType);
            Assert.Equal(4, r.DataPoints);
            // A window ending at D0 has one entry, so it errors; an empty measure list gives an
            // empty result.
            Assert.True(pair.Calculate(measures, ValueType.Value, D0, 2).isError);
            Assert.Empty(pair.Calculate(new MeasureCollection(), ValueType.Value, D0.AddDays(4), 2));
        }

        [Fact]
        public void BasketValuesAreWeightedSumsOnTheCommonDates()
        {
            DataSeriesCollection data = Data();
            data["B"].Remove(D0);
            Basket basket = new Basket(null, "A");
            // The basket is A plus 3 times B. B lacks D0, so 4 dates remain, and day 1 is 2 + 3 ×
            // 20 = 62.
            basket.Add("B", 3);
            DataSeries bs = data.GetBasketSeries(basket);
            Assert.Equal(4, bs.Count);
            Assert.Equal(2 + 3 * 20, bs[D0.AddDays(1)]);
            // The unknown code X shares no dates with A, so the common dates are empty; the two
            // lists A and B share 4.
            Assert.Empty(data.GetCommonDates(new StringCollection { "A", "X" }));
            Assert.Equal(4, data.GetCommonDates(new StringCollection { "A" }, new StringCollection { "B" }).Count);
        }

        [Fact]
        public void BasketSeriesLoadsMissingSeriesFromTheAgent()
        {
            RPAgent agent = Stand.Agent("basket");
            Stand.AddQuotes(agent, "AAA", 1, 2, 3);
            DataSeriesCollection data = new DataSeriesCollection(agent);
            // AAA is not loaded yet, so the collection fetches it from the agent and keeps it, as
            // ContainsKey shows.
            DataSeries bs = data.GetBasketSeries(new Basket(agent, "AAA"));
            Assert.Equal(new double[] { 1, 2, 3 }, bs.Values);
            Assert.True(data.ContainsKey("AAA"));
        }
    }
}
