using System;

namespace NumericalQuant
{
    #region Definition of different Delegates

    /// <summary>
    /// Definitionen von unterschiedlichem Delegaten für die numerischen Funktionen.
    /// Die Mehrzahl der Delegates ist vom Typ double
    /// </summary>
    public class Delegates
    {
        // -------------------------------------------------------------------------
        // Delegate with 1, 2 and 3 doubles as input parameter
        // -------------------------------------------------------------------------
        #region Double to double functions

        /// <summary>
        /// Individuelle Funktion mit einem Eingabeparameter
        /// </summary>
        public delegate double FunctionDoubleToDouble(double x);

        /// <summary>
        /// Individuelle Funktion mit zwei Eingabeparameter
        /// </summary>
        public delegate double Function2DToDouble(double x,double y);
        // -------------------------------------------------------------------------
        /// <summary>
        /// Individuelle Funktion mit 3 Eingabeparameter
        /// </summary>
        public delegate double Function3DToDouble(double x, double y, double z);
        #endregion

        // -------------------------------------------------------------------------
        // Delegate with double arrays as input parameter
        // -------------------------------------------------------------------------

        #region Double[] to double functions
        /// <summary>
        /// Individuelle Funktion mit DoubleArray Eingabeparameter
        /// </summary>
        public delegate double FunctionDoubleAToDouble(double[] x);

        /// <summary>
        /// Individuelle Funktion mit DoubleArray Parameter und ganzer Zahl
        /// </summary>
        public delegate double FunctionDoubleAIntToDouble(double[] x, int y);
        #endregion



        // -------------------------------------------------------------------------
        // Delegate with 4  Parameter
        // -------------------------------------------------------------------------

        #region functions with 4 parametes
        /// <summary>
        /// Individueller Delegat mit vier Eingabeparametern
        /// </summary>
        public delegate double Function4DToDouble(
            double x, 
            double y, 
            double z, 
            double t);
        #endregion 


        // -------------------------------------------------------------------------
        // Delegate with int, int, double, double as input parameter
        // -------------------------------------------------------------------------
        #region int, int, double, double as input parameter 
       
        /// <summary>
        /// Individueller Delegat mit vier Eingabeparametern: 
        /// (Ganze Zahl, Ganze Zahl, Gleitkommazahl, Gleitkommazahl)
        /// </summary>
        public delegate double Function2I2DToDouble(int a, int b, double x, double y);
        #endregion




        // -------------------------------------------------------------------------
        // Delegate with int, double as input parameter
        // -------------------------------------------------------------------------
        #region int, double as input parameter

        /// <summary>
        /// Individuelle Funktion mit zwei Eingabeparametern
        /// </summary>
        public delegate double FunctionIntDoubleToDouble(int a, double x);

        /// <summary>
        /// Individuelle Funktion mit zwei Eingabeparametern und DoubleArray als Rückgabewert
        /// </summary>
        public delegate double[] FunctionIntDoubleToDoubleA(int a, double x);

        #endregion




        // -------------------------------------------------------------------------
        // Delegate with int as input parameter
        // -------------------------------------------------------------------------
        #region int as input
        /// <summary>
        /// Individuelle Funktion mit einem Eingabeparameter
        /// </summary>
        public delegate double FunctionIntToDouble(int x);

        /// <summary>
        /// Individuelle Funktion mit einer ganzen Zahl als Eingabewert
        /// </summary>
        public delegate double[] FunctionIntToDoubleA(int x);

        /// <summary>
        /// Individuelle Funktion mit einer ganzen Zahl als Ein- und Ausgabewert
        /// </summary>
        public delegate int FunctionIntToInt(int x);

        /// <summary>
        /// Individuelle Funktion mit einer ganzen Zahl als Eingabewert
        /// und einem Array ganzer Zahlen als Rückgabewert
        /// </summary>
        public delegate int[] FunctionIntToIntA(int x);


        #endregion





        #region Double as input parameter
        /// <summary>
        /// Individuelle Funktion mit einem Eingabeparameter
        /// </summary>
        public delegate int FunctionDoubleToInt(double x);

        /// <summary>
        /// Individuelle Funktion mit einer Gleitkommazahl als Eingabewert
        /// </summary>
        public delegate int[] FunctionDoubleToIntA(double x);

        /// <summary>
        /// Delegate for a function that maps one double to an array of doubles. Array length and
        /// meaning are set by whoever supplies the delegate.
        /// </summary>
        public delegate double[] FunctionDoubleToDoubleA(double x);

        #endregion

        #region int[] as input parameter
        /// <summary>
        /// Individuelle Funktion mit einem Eingabeparameter
        /// </summary>
        public delegate int FunctionIntAToInt(int[] x);

        /// <summary>
        /// Individuelle Funktion mit einem Array ganzer Zahlen als Eingabewert
        /// </summary>
        public delegate int[] FunctionIntAToIntA(int[] x);

        /// <summary>
        /// Individuelle Funktion mit einem Array ganzer Zahlen als Eingabewert
        /// und einer Gleitkommazahl als Rückgabewert
        /// </summary>
        public delegate double FunctionIntAToDouble(int[] x);

        /// <summary>
        /// Individuelle Funktion mit einem Array ganzer Zahlen als Eingabewert
        /// und einem DoubleArray als Rückgabewert
        /// </summary>
        public delegate double[] FunctionIntAToDoubleA(int[] x);

        /// <summary>
        /// Model function type used by Mrqcof and Mrqmin. It is called as funcs(x[i], a) for each
        /// data point, with a holding all ma parameters, including those not being fitted. The
        /// returned array must have at least ma + 1 entries. Entries 0 to ma - 1 hold the partial
        /// derivatives of the model with respect to each parameter, and entry ma holds the model
        /// value at x. Derivatives are read only for parameters flagged in ia, but entry ma is
        /// always read. The array is consumed before the next call, so an implementation may return
        /// the same buffer each time.
        /// </summary>
        public delegate double[] FunctionDoubleDoubleAToDoubleA(
            double x, double[] y);

        #endregion


        #region double[] as input parameter
        /// <summary>
        /// Individuelle Funktion mit einem Eingabeparameter
        /// </summary>
        public delegate int FunctionDoubleAToInt(double[] x);

        /// <summary>
        /// Individuelle Funktion mit einem DoubleArray als Eingabewert
        /// </summary>
        public delegate int[] FunctionDoubleAToIntA(double[] x);

        /// <summary>
        /// Function with double and double[] as input and
        /// double matrix as return value.
        /// </summary>
        public delegate double[,] FunctionDoubleDoubleAToDoubleM(double x,
            double[] y);

        /// <summary>
        /// Function with double, double[] and int as input and returns a 
        /// double array.
        /// </summary>
        public delegate double[] FunctionDoubleDoubleAIntToDoubleA(
            double x, double[] y, int n);


        /// <summary>
        /// Function with double, double[] and two ints as input and double[] as output.
        /// </summary>
        public delegate double[] FunctionDoubleDoubleAIntIntToDoubleA(
            double x, double[] y, int nvar, int n);

        /// <summary>
        /// Function with double[] as input and double[] as output
        /// </summary>
        public delegate double[] FunctionDoubleAToDoubleA(double[] x);

        /// <summary>
        /// Function with double[], ulong and int as input and no return value
        /// </summary>
        public delegate void FunctionVoid(double[] x, ulong y, int z);

        #endregion
    }
    #endregion
}
