/*
 * Computes the mean, population variance and standard deviation of one series, and the covariance
 * and Pearson correlation of two equal-length series. Every path goes through Average, so empty
 * input always throws.
 */
using System;

namespace ValnoRel.Mathematics
{
    public class Statistics
    {
        public static double Average(double[] data)
        {
            int n = data.Length;
            if (n == 0)
                throw new Exception("No data");
            double avg = 0;

            for (int i = 0; i < data.Length; i++)
                avg += data[i];
            return avg / n;
        }

        public static double Variance(double[] data)
        {
            int n = data.Length;
            double avg = Average(data);

            double var = 0;
            
            for (int i = 0; i < data.Length; i++)
                var += Math.Pow(data[i] - avg, 2);

            // Population variance: for {1, 2, 3} the mean is 2, so the result is (1 + 0 + 1) / 3 =
            // 2/3.
            return var / n;
        }

        public static double Stdev(double[] data)
        {
            return Math.Sqrt(Variance(data));
        }

        public static void Correlation(double[] x, double[] y, out double covXY, out double pearson)
        {
            if (x.Length != y.Length)
                throw new Exception("Length of sources is different");

            double avgX = Average(x);
            double sigmaX = Stdev(x);

            double avgY = Average(y);
            double sigmaY = Stdev(y);

            int n = x.Length;

            covXY = 0;
            for (int i = 0; i < n; i++)
                covXY += (x[i] - avgX) * (y[i] - avgY);
            // Divides by n, like Variance, so the covariance and the two stdevs are on the same
            // scale.
            covXY /= n;

            // A constant series gives a sigma of 0 and a covXY of 0, so pearson is NaN rather than
            // an exception.
            pearson = covXY / (sigmaX * sigmaY);
        }
    }
}
