/*
 * Chooses raw values, logarithmic returns or arithmetic returns for series data.
 */
using System;

namespace ValnoRel.RightPairs
{
    public enum ValueType
    {
        Value = 0,
        LogarithmicReturn = 1,
        ArithmeticReturn = 2
    }
}
