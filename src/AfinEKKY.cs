/*
 * Fits a 2D affine transformation by least squares, using decimal arithmetic. AfinTransformers
 * fits target X and target Y separately against the same source x, y through AffineTransform.
 * AffineTransform builds the normal equations with TransposeMatrix and MultiplyMatrices and solves
 * them with the Gauss-Jordan InverseMatrix. The two coefficient triples become the first two rows
 * of a 3x3 matrix.
 */
using System;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.Internal;
using System.Linq;


namespace _valmeTia
{
    internal class AfinEKKY
    {

        /// <summary>
        /// xp and yp are target coordinates, and x and y are source coordinates. The returned tuple
        /// holds the rows in matrix order: the X row, the Y row, then (0,0,1). At least three
        /// non-collinear point pairs are needed, or a zero pivot appears in InverseMatrix.
        /// </summary>
        public (decimal[], decimal[], decimal[]) AfinTransformers(decimal[] xp, decimal[] yp, decimal[] x, decimal[] y)
        {
            var abCV = AffineTransform(x, y, xp);

            var abCVY = AffineTransform(x, y, yp);

            decimal[] row0 = { abCVY[0], abCVY[1], abCVY[2] };
            decimal[] row1 = { abCV[0], abCV[1], abCV[2] };
            decimal[] row2 = { 0, 0, 1 };

            var abCnew = ApplyAffineTransform(abCV, abCVY);
            return (row1, row0, row2);
        }


        /// <summary>
        /// Concatenates two triples into the six values [a[0], a[1], a[2], b[0], b[1], b[2]]; each
        /// array needs at least three elements.
        /// </summary>
        public decimal[] ApplyAffineTransform(decimal[] a, decimal[] b)
        {
            decimal a1 = a[0];
            decimal a2 = a[1];
            decimal a0 = a[2];
            decimal b1 = b[0];
            decimal b2 = b[1];
            decimal b0 = b[2];

            return new decimal[]{a1, a2, a0, b1, b2, b0};

        }

        /// <summary>
        /// Solves (AᵀA)c = Aᵀz for z ≈ c0*x + c1*y + c2, so the result is [x coefficient, y
        /// coefficient, constant]. Example: points (0,0), (1,0), (0,1) with z = (5,7,8) give
        /// [2,3,5].
        /// </summary>
        static decimal[] AffineTransform(decimal[] x, decimal[] y, decimal[] z)
        {
            int n = x.Length;

            // Build the A matrix [x, y, 1]
            decimal[,] matrixA = new decimal[n, 3];
            decimal[,] vectorZ = new decimal[n, 1];

            for (int i = 0; i < n; i++)
            {
                matrixA[i, 0] = x[i];
                matrixA[i, 1] = y[i];
                matrixA[i, 2] = 1;
                vectorZ[i, 0] = z[i];
            }

            // Calculate the transpose of A
            decimal[,] transposeA = TransposeMatrix(matrixA);

            // Calculate A^T * A
            decimal[,] ATA = MultiplyMatrices(transposeA, matrixA);

            // Calculate A^T * Z
            decimal[,] ATZ = MultiplyMatrices(transposeA, vectorZ);

            // Calculate the inverse of (A^T * A)
            decimal[,] inverseATA = InverseMatrix(ATA);

            // Calculate the coefficients
            decimal[,] coefficients = MultiplyMatrices(inverseATA, ATZ);

            // Extract a0, a1, a2
            decimal[] result = new decimal[3];
            for (int i = 0; i < 3; i++)
            {
                result[i] = coefficients[i, 0];
            }

            return result;
        }

        static decimal[,] TransposeMatrix(decimal[,] matrix)
        {
            int rows = matrix.GetLength(0);
            int cols = matrix.GetLength(1);
            decimal[,] transpose = new decimal[cols, rows];

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    transpose[j, i] = matrix[i, j];
                }
            }

            return transpose;
        }

        /// <summary>
        /// Plain row-by-column product; the column count of matrix1 must equal the row count of
        /// matrix2, and the result is rows of matrix1 by columns of matrix2.
        /// </summary>
        static decimal[,] MultiplyMatrices(decimal[,] matrix1, decimal[,] matrix2)
        {
            int rows = matrix1.GetLength(0);
            int cols = matrix2.GetLength(1);
            decimal[,] result = new decimal[rows, cols];

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    decimal sum = 0;
                    for (int k = 0; k < matrix1.GetLength(1); k++)
                    {
                        sum += matrix1[i, k] * matrix2[k, j];
                    }
                    result[i, j] = sum;
                }
            }

            return result;
        }
        /// <summary>
        /// Double overload with the same algorithm as the decimal version.
        /// </summary>
        static Double[,] MultiplyMatrices(Double[,] matrix1, Double[,] matrix2)
        {
            int rows = matrix1.GetLength(0);
            int cols = matrix2.GetLength(1);
            Double[,] result = new Double[rows, cols];

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    Double sum = 0;
                    for (int k = 0; k < matrix1.GetLength(1); k++)
                    {
                        sum += matrix1[i, k] * matrix2[k, j];
                    }
                    result[i, j] = sum;
                }
            }

            return result;
        }

        /// <summary>
        /// Gauss-Jordan inversion without row swaps: each row is divided by its own diagonal
        /// element, and that column is cleared in every other row. A zero pivot makes the decimal
        /// division throw DivideByZeroException. Example: [[2,0],[0,4]] gives [[0.5,0],[0,0.25]].
        /// </summary>
        public static decimal[,] InverseMatrix(decimal[,] matrix)
        {
            int n = matrix.GetLength(0);
            decimal[,] augmented = new decimal[n, 2 * n];
            decimal[,] inverse = new decimal[n, n];

            // Create the augmented matrix [matrix | identity]
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    augmented[i, j] = matrix[i, j];
                }
            }

            // Places the identity in the right half; every other entry keeps its default of zero.
            for (int i = 0; i < n; i++)
            {
                for (int j = n; j < 2 * n; j++)
                {
                    if (i == j - n) augmented[i, j] = 1;
                }
            }

            // Perform Gauss-Jordan elimination
            for (int i = 0; i < n; i++)
            {
                // The pivot is read before the row is divided, because the division turns
                // augmented[i,i] into 1 on its first step.
                decimal diagElement = augmented[i, i];

                // Normalize the row
                for (int j = i; j < 2 * n; j++)
                {
                    augmented[i, j] /= diagElement;
                }

                // Eliminate the entries in other rows
                for (int k = 0; k < n; k++)
                {
                    if (i != k)
                    {
                        decimal factor = augmented[k, i];
                        // Starting at column i is enough, because columns left of i are already
                        // zero in row i.
                        for (int j = i; j < 2 * n; j++)
                        {
                            augmented[k, j] -= augmented[i, j] * factor;
                        }
                    }
                }
            }

            // Extract the inverse from the augmented matrix
            for (int i = 0; i < n; i++)
            {
                for (int j = n; j < 2 * n; j++)
                {
                    inverse[i, j - n] = augmented[i, j];
                }
            }

            return inverse;
        }

        /// <summary>
        /// These fields read the active Civil and AutoCAD document, the editor and the working
        /// database when an instance is created.
        /// </summary>
        private CivilDocument CivDoc = CivilApplication.ActiveDocument;
        private Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        private Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        private Database db = HostApplicationServices.WorkingDatabase;

    }
}
