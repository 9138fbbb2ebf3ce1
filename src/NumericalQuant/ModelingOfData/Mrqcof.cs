/*
 * Computes, for a weighted least-squares fit, the chi-square of the parameters a together with the
 * gradient vector beta and the curvature matrix alpha, using only parameters whose ia flag is set.
 * funcs must return the derivatives for all ma parameters at indices 0 to ma-1 and the model value
 * at index ma.
 */
namespace NumericalQuant.ModelingOfData
{
    /// <summary>
    /// Used to calculate the current value of chi-square, and the requested
    /// matrices beta and alpha .
    /// </summary>
    public class Mrqcof
    {
        private double[,] alpha;
        private double[] beta;
        private double chisq;

        public Mrqcof()
        {
        }

        public double[,] Alpha
        {
            get { return alpha; }
        }

        public double[] Beta
        {
            get { return beta; }
        }

        public double Chi2
        {
            get{ return chisq; }
        }

        /// <summary>
        /// Free parameters are packed into the first mfit rows and columns: with ia = {true, false,
        /// true}, parameter 2 lands in row 1.
        /// </summary>
        public void mrqcof(double[] x, double[] y, double[] sig, int ndata, double[] a, bool[] ia, 
            int ma, Delegates.FunctionDoubleDoubleAToDoubleA funcs)
        {
            int i,j,k,l,m,mfit=0;
            double ymod,wt,sig2i,dy;
            double[] dyda=new double[ma + 1];
            alpha=new double[ma,ma];
            beta=new double[ma];
            /*
            Initialization.
            */
            for (j=0;j<ma;j++)
                if (ia[j])mfit++;
            for (j=0;j<mfit;j++)
            {
                for (k=0;k<=j;k++) alpha[j,k]=0.0;
                beta[j]=0.0;
            }
            chisq=0.0;
            for (i=0;i<ndata;i++)
            {
                dyda = funcs(x[i],a);
                ymod=dyda[ma];
                sig2i=1.0/(sig[i]*sig[i]);

                dy=y[i]-ymod;
                for (j=0,l=0;l<ma;l++)
                {
                    if (ia[l])
                    {
                        wt=dyda[l]*sig2i;
                        // j is advanced before the inner loop, so j - 1 is the packed row of
                        // parameter l and k is the packed column of m; only the lower triangle is
                        // summed.
                        for (j++,k=0,m=0;m<=l;m++)
                            if (ia[m]) alpha[j - 1,k++] += wt*dyda[m];
                        beta[j - 1] += dy*wt;
                    }
                }
                chisq += dy*dy*sig2i;
            }
            // Mirrors the summed lower triangle into the upper one.
            for (j=1;j<mfit;j++)
                   for (k=0;k<j;k++) alpha[k,j]=alpha[j,k];
            
        }
    }
}
