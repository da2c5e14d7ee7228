/*
 * Decimal helpers: rounding away from zero to a given number of places, and division that yields 0
 * instead of throwing on a zero divisor.
 */
using System;

namespace Smart.Production.Wpf;

public static class ExcelMath
{
    public static decimal RoundUp(decimal value, int decimals)
    {
        if (decimals < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(decimals));
        }

        if (value == 0m)
        {
            return 0m;
        }

        var factor = 1m;
        for (var i = 0; i < decimals; i++)
        {
            factor *= 10;
        }

        // Pre-rounding to six places absorbs tiny residues. For example, 1.0000001 at 0 decimals
        // gives 1, not 2, while -2.31 at 1 decimal scales to -23.1, floors to -24 and returns
        // -2.4.
        var scaled = decimal.Round(value * factor, 6, MidpointRounding.AwayFromZero);
        var rounded = value > 0m ? Math.Ceiling(scaled) : Math.Floor(scaled);

        return rounded / factor;
    }

    public static decimal SafeDivide(decimal numerator, decimal denominator)
    {
        return denominator == 0m ? 0m : numerator / denominator;
    }
}
