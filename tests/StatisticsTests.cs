/*
 * Checks that the Statistics helpers use population formulas, dividing by the count and not the
 * count minus one. It also checks that they reject bad input with a plain Exception. The last
 * argument of each Assert.Equal is the number of decimal places compared.
 */
using System;
using ValnoRel.Mathematics;
using Xunit;

namespace ValnoRel.RightPairs.Tests
{
    public class StatisticsTests
    {
        [Fact]
        public void AverageVarianceAndStdevArePopulationValues()
        {
            double[] data = { 1, 2, 3 };
            Assert.Equal(2, Statistics.Average(data), 12);
            // For 1, 2 and 3 the mean is 2 and the squared deviations are 1, 0 and 1, so the
            // variance is 2/3; a sample variance would give 1.
            Assert.Equal(2.0 / 3, Statistics.Variance(data), 12);
            Assert.Equal(Math.Sqrt(2.0 / 3), Statistics.Stdev(data), 12);
        }

        [Fact]
        public void EmptyDataThrows()
        {
            // Assert.Throws matches the exact type, so a subclass such as ArgumentException would
            // fail these checks.
            Assert.Throws<Exception>(() => Statistics.Average(new double[0]));
            Assert.Throws<Exception>(() => Statistics.Variance(new double[0]));
        }

        [Fact]
        public void CorrelationGivesPopulationCovarianceAndPearson()
        {
            double cov, pearson;
            Statistics.Correlation(new double[] { 1, 2, 3, 4 }, new double[] { 2, 4, 6, 8 }, out cov, out pearson);
            // Means 2.5 and 5 give deviation products 4.5, 0.5, 0.5 and 4.5, which sum to 10 and
            // divide by 4 to give 2.5.
            Assert.Equal(2.5, cov, 12);
            Assert.Equal(1, pearson, 12);
            Statistics.Correlation(new double[] { 1, 2, 3 }, new double[] { 3, 2, 1 }, out cov, out pearson);
            Assert.Equal(-1, pearson, 12);
        }

        [Fact]
        public void CorrelationOfDifferentLengthsThrows()
        {
            double cov, pearson;
            Exception e = Assert.Throws<Exception>(() => Statistics.Correlation(new double[] { 1, 2 }, new double[] { 1 }, out cov, out pearson));
            Assert.Equal("Length of sources is different", e.Message);
        }
    }
}
