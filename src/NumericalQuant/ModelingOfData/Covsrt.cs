namespace NumericalQuant.ModelingOfData
{
	/// <summary>
	/// Once MRQMIN has converged the matrix "covar" contains the covariance
	/// matrix, ist fromatted by Covsrt.
	/// </summary>
	public class Covsrt
	{
		public Covsrt()
		{
		}

		/// <summary>
		/// Expands the mfit by mfit result in the top-left corner to full ma by ma parameter order.
		/// Rows and columns of frozen parameters end up zero.
		/// </summary>
		public void covsrt(double[,] covar,int ma,bool[] ia,int mfit)
		{
			int i,j,k;
			double swap;

            // fill the covar matrix with zeros
			for (i=mfit;i<ma;i++)
				for (j=0;j<=i;j++) covar[i,j]=covar[j,i]=0.0;
			k=mfit-1;
            // copy the covariance matrix
			for (j=ma-1;j>=0;j--)
			{
				if (ia[j]) 
				{
                    for (i=0;i<ma;i++) 
                    { 
                        swap=covar[i,k]; covar[i,k]=covar[i,j]; covar[i,j]=swap;
                    }
						
					for (i=0;i<ma;i++) 
					{ 
						swap=covar[k,i]; covar[k,i]=covar[j,i]; covar[j,i]=swap;
                    }
					k--;
				}
			}			
		}
	}
}
