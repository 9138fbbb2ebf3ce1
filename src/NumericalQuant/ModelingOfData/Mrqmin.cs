/*
 * Performs one Levenberg-Marquardt step per call and keeps alpha, beta, chi-square and lambda
 * between calls. The first call, made while Lambda is negative, evaluates the start parameters.
 * Each call then solves the damped equations with Gaussj and tries the step through Mrqcof,
 * keeping it only if chi-square drops. A final call with Lambda set to 0 fills Covar and Alpha
 * with the covariance and curvature matrices, spread by Covsrt over all ma parameters.
 */
namespace NumericalQuant.ModelingOfData
{
    /// <summary>
    /// Levenberg-Marquardt method, attempting to reduce the value of
    /// chi-square.  Based on the gauss-newton method moves with gradient
    /// towards the minimum
    /// </summary>
    public class Mrqmin
    {
        private double[,]covar;
        private double[,]alpha;
        private double chisq;
        private int mfit;
        private double ochisq;
        private double[] atry;
        private double[] beta;
        private double[] da;
        private double[,] oneda;

        /// <summary>
        /// A negative value makes the next mrqmin call initialise.
        /// </summary>
        private double alamda=-1;

        /// <summary>
        /// Initialising all arrays.
        /// </summary>
        public Mrqmin(int ma)
        {
            covar=new double[ma,ma];    
            alpha=new double[ma,ma];
            atry=new double[ma];
            beta=new double[ma];
            da=new double[ma];
            oneda = new double[ma, ma];
        }

        public double Chi2
        {
            get { return this.chisq; }
        }

        public double Lambda
        {
            get{ return alamda;}
            set{ alamda=value;}
        }

        public double[,] Covar
        {
            get {return covar;}
        }

        public double[,] Alpha
        {
            get{return alpha;}
        }

        public void mrqmin(double[] x, double[] y, double[] sig, int ndata, 
            double[] a, bool[] ia, int ma, Delegates.FunctionDoubleDoubleAToDoubleA funcs)
        {
            Covsrt cs = new Covsrt();
            NumericalQuant.SolutionOfLinearAlgebraicEquations.Gaussj gj = new
                NumericalQuant.SolutionOfLinearAlgebraicEquations.Gaussj();
            Mrqcof mcof=new Mrqcof();
            int j,k,l;

            // Initialisation counts the free parameters, starts lambda at 0.001 and records the
            // starting chi-square as the best so far.
            if (alamda<0.0)
            {
                mfit=0;
                for(j=0;j<ma;j++)
                    if(ia[j])mfit++;
                alamda=0.001;
                mcof.mrqcof(x,y,sig,ndata,a,ia,ma,funcs);
                alpha=mcof.Alpha;
                beta=mcof.Beta;
                chisq=mcof.Chi2;
                ochisq=chisq;
                for (j=0;j<ma;j++)
                    atry[j]=a[j];
            }
            for (j=0;j<mfit;j++)
            {
                for (k=0;k<mfit;k++)
                    covar[j,k]=alpha[j,k];
                // Damps the diagonal: alpha 4.0 with lambda 0.001 becomes 4.004.
                covar[j,j]=alpha[j,j]*(1.0+alamda);
                oneda[j,0]=beta[j];
            }
            // Gaussj replaces covar with its inverse and the first column of oneda with the step
            // da.
            gj.gaussj(covar,mfit,oneda,1);
            for (j=0;j<mfit;j++)
                da[j]=oneda[j,0];
            // With lambda 0 no step is tried, and covar holds the inverse of the undamped alpha.
            if(alamda==0.0)
            {
                // Convariance Matrix
                cs.covsrt(covar,ma,ia,mfit);
                // Curvature Matrix
                cs.covsrt(alpha,ma,ia,mfit);
                return;
            }
            for(j=0,l=0;l<ma;l++)
                if(ia[l])atry[l]=a[l]+da[j++];

            // covar and da are reused to hold the trial alpha and beta.
            mcof.mrqcof(x,y,sig,ndata,atry,ia,ma,funcs);
            covar=mcof.Alpha;
            da=mcof.Beta;
            chisq=mcof.Chi2;

            // An accepted step divides lambda by 10 and copies the trial parameters into a. A
            // rejected step multiplies lambda by 10 and keeps the previous chi-square, alpha, beta
            // and a.
            if (chisq<ochisq)
            {
                alamda *= 0.1;
                ochisq=chisq;
                for (j=0;j<mfit;j++)
                {
                    for (k=0;k<mfit;k++)
                        alpha[j,k]=covar[j,k];
                    beta[j]=da[j];
                }
                for(l=0;l<ma;l++)
                    a[l]=atry[l];
            }
            else
            {
                alamda *= 10.0;
                chisq=ochisq;
            }
        }

    }
}
