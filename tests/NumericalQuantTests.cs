/*
 * Checks two numerical routines: a Levenberg-Marquardt fit that recovers the amplitude and rate of
 * an exponential decay from exact samples, and Gauss-Jordan elimination, which must throw on a
 * singular matrix.
 */
using System;
using NumericalQuant;
using NumericalQuant.ModelingOfData;
using NumericalQuant.SolutionOfLinearAlgebraicEquations;
using Xunit;

namespace Quantification.Tests
{
    public class NumericalQuantTests
    {
        // y = a0 * exp(-a1 * x): the derivatives dy/da0 and dy/da1, then the value.
        private static double[] Decay(double x, double[] a)
        {
            double e = Math.Exp(-a[1] * x);
            // The model returns its two partial derivatives first and the model value last, in
            // that order.
            return new[] { e, -a[0] * x * e, a[0] * e };
        }

        [Fact]
        public void MrqminRecoversAmplitudeAndRateOfADecay()
        {
            int n = 40;
            double[] x = new double[n], y = new double[n], sig = new double[n];
            for (int i = 0; i < n; i++)
            {
                x[i] = i * 0.1;
                y[i] = 5.0 * Math.Exp(-1.5 * x[i]);
                sig[i] = 1.0;
            }
            double[] a = { 2.0, 0.5 };
            var fit = new Mrqmin(2) { Lambda = -1 };
            Delegates.FunctionDoubleDoubleAToDoubleA model = Decay;
            // Starting from the guess (2, 0.5), fifty iterations on noise-free samples must reach
            // 5 and 1.5 to four decimals, with chi-square below 1e-8.
            for (int j = 0; j < 50; j++)
                fit.mrqmin(x, y, sig, n, a, new[] { true, true }, 2, model);
            fit.Lambda = 0;
            fit.mrqmin(x, y, sig, n, a, new[] { true, true }, 2, model);

            Assert.Equal(5.0, a[0], 4);
            Assert.Equal(1.5, a[1], 4);
            Assert.True(fit.Chi2 < 1e-8);
        }

        [Fact]
        public void GaussjRejectsASingularMatrix()
        {
            // The second row is twice the first, so the determinant is 1 * 4 - 2 * 2 = 0.
            double[,] a = { { 1, 2 }, { 2, 4 } };
            double[,] b = { { 1 }, { 2 } };
            Assert.ThrowsAny<Exception>(() => new Gaussj().gaussj(a, 2, b, 1));
        }
    }
}
