using System;

namespace NumericalQuant.SolutionOfLinearAlgebraicEquations
{
	/// <summary>
	/// Solution of a system of linear equations equations with Gaussian
	/// elimination and full pivoting
	/// </summary>
	public class Gaussj
	{
		public Gaussj()
		{}

        /// <param name="a">Matrix n * n</param>
        /// <param name="n">Number of rows and colum in a</param>
        /// <param name="b">Matrix n * m, holds the right hand side vectors</param>
        /// <param name="m">Number of right hand side vectors in b</param>
		public void gaussj(double[,]a,int n,double[,] b,int m)
		{
			int[]indxc,indxr,ipiv;
			int i,icol=0,irow=0,j,k,l;


			indxc=new int[n];
			indxr=new int[n];
			ipiv=new int[n];
			for (j=0;j<n;j++) ipiv[j]=0;
			for (i=0;i<n;i++) 
			{
				// The pivot is chosen as the largest magnitude element in rows and columns not yet
				// used as pivots.
				double big=0.0;
				for (j=0;j<n;j++)
					if (ipiv[j] != 1)
						for (k=0;k<n;k++) 
						{
							if (ipiv[k] == 0) 
							{
								if (Math.Abs(a[j,k]) >= big) 
								{
									big=Math.Abs(a[j,k]);
									irow=j;
									icol=k;
								}
							}
						}
				++(ipiv[icol]);
				// The pivot is moved onto the diagonal by swapping rows in both a and b. The swap
				// is recorded so the columns can be unscrambled at the end.
				if (irow != icol) 
				{
					for (l=0;l<n;l++)
					{
						double dum=a[irow,l];
						a[irow,l]=a[icol,l];
						a[icol,l]=dum;
					} /*for*/
					for (l=0;l<m;l++)
					{
						double dum=b[irow,l];
						b[irow,l]=b[icol,l];
						b[icol,l]=dum;
					} /*for*/
				}/*if*/
				indxr[i]=irow;
				indxc[i]=icol;
				if (a[icol,icol] == 0.0)
                {
                    throw new Exception("gaussj(): Singular Matrix - Not fitable");
                }
                double pivinv=1.0/a[icol,icol];
				// Setting the pivot to 1 before scaling makes the inverse build up in the same
				// storage.
				a[icol,icol]=1.0;
				for (l=0;l<n;l++) a[icol,l] *= pivinv;
				for (l=0;l<m;l++) b[icol,l] *= pivinv;
				for (l=0;l<n;l++)
				{
					if (l != icol) 
					{
						double dum=a[l,icol];
						a[l,icol]=0.0;
						for (k=0;k<n;k++) a[l,k] -= a[icol,k] * dum;
						for (k=0;k<m;k++) b[l,k] -= b[icol,k] * dum;
					}
				}/*for*/
			}/*for*/
			// Column swaps are undone in reverse order of the row swaps so the inverse columns
			// return to their original order.
			for (l=n-1;l>=0; l--)
			{
				if (indxr[l] != indxc[l])
				{
					for (k=0;k<n;k++)
					{
						double dum=a[k,indxr[l]];
						a[k,indxr[l]]=a[k,indxc[l]];
						a[k,indxc[l]]=dum;
					}
				}
			}/*for*/
		}
	}
}
