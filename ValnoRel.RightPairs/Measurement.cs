/*
 * Chooses covariance or correlation as the statistic to use.
 */
namespace ValnoRel.RightPairs
{
    public enum Measurement
    {
        Covariance = 0,
        Correlation = 1
    }
}
