/*
 * Keeps a running count, sum and sum of squares of the appended values, so the mean, sample
 * variance and standard deviation can be read at any time without storing the samples. Float
 * inputs are widened to double first.
 */
using System;

namespace Selmetra.Thermography.IRAccess.Utilities.Mathematics
{
    public class StatisticsAccumulator
    {
        public static StatisticsAccumulator GetEmpty()
        {
            return new StatisticsAccumulator()
            {
                numSamples = 0,
                sumOfSquares = 0.0,
                sumOfValues = 0.0
            };
        }

        public void AppendValue(double value)
        {
            ++numSamples;
            sumOfValues += value;
            sumOfSquares += value * value;
        }

        public void AppendValue(float value)
        {
            double tempValue = (double)value;

            ++numSamples;
            sumOfValues += tempValue;
            sumOfSquares += tempValue * tempValue;
        }

        public int SampleCount { get { return numSamples; } }

        public double Variance
        {
            get
            {
                // Fewer than two samples give 0. Otherwise the result is the n−1 sample variance
                // from the sums: for 2, 4, 6 it is (56 − 144/3)/2 = 4, so the standard deviation
                // is 2.
                if (numSamples < 2)
                    return 0.0;
                else
                    return (sumOfSquares - sumOfValues * sumOfValues / numSamples) / (numSamples - 1);
            }
        }

        public double Average
        {
            get
            {
                // With zero samples the sum is 0, and with one sample it is that sample, so
                // returning the sum gives the same value as the mean.
                if (numSamples > 1)
                    return sumOfValues / numSamples;
                else
                    return sumOfValues;
            }
        }

        public double StdDeviation { get { return Math.Sqrt(Variance); } }

        private int numSamples;

        private double sumOfSquares;

        private double sumOfValues;

    } // EOC
}
