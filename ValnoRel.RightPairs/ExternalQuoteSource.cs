/*
 * Names the outside provider, if any, that quotes come from.
 */
namespace ValnoRel.RightPairs
{
    public enum ExternalQuoteSource
    {
        None = 0,
        Yahoo = 1
    }
}
