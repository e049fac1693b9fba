/*
 * Computes the direction from one point to another as an angle in grads, where a full turn is 400.
 * The arctangent of dy/dx is made positive and converted to grads. It is then placed in the right
 * quadrant from the signs of dx and dy, and directions along the axes are handled separately.
 */
using System;

namespace _valmeTia
{
    class SemtAngle
    {
        public Double X1 { get; set; }
        public Double Y1 { get; set; }
        public Double X2 { get; set; }
        public Double Y2 { get; set; }

        public Double semtAngle(double X1, double Y1, double X2, double Y2)
        {
            double dx = 0;
            double dy = 0;
            double returnangle = 0;

            dx = X2 - X1;
            dy = Y2 - Y1;

            // 200/π converts radians to grads. Abs keeps the base angle between 0 and 100, so the
            // quadrant branches can add it or subtract it.
            returnangle = System.Math.Abs(200 / System.Math.PI * Math.Atan(dy / dx));

            if ((dy * dx) > 0)			//1. bölge ve 3. bölge
            {
                if (dy > 0)                 //birinci bölge
                {
                    //oldugu gibi kalicak
                }
                else						//3.bölge
                {
                    returnangle = 200 + returnangle;
                }
            }
            else if ((dy * dx) < 0)		//4. bölge ve 2. bölge
            {
                // Traced examples: dx=-1, dy=1 gives a base of 50 and a result of 150. dx=1, dy=-1
                // gives 400-50=350. Angles therefore run counterclockwise from +X, from 0 up to
                // 400.
                if (dy > 0) 			//4.bölge
                {
                    returnangle = 200 - returnangle;
                }
                else					//2. bölge
                {
                    returnangle = 400 - returnangle;
                }
            }
            else						//4 bölgede de olmayan durumlarin kontrolu
            {
                // Identical points also land here: dy is 0 and X2 is not greater than X1, so the
                // result is 200.
                if (dy == 0)			//x ekseni üzerinde
                {
                    if (X2 > X1)
                    {
                        returnangle = 0;
                    }
                    else
                    {
                        returnangle = 200;
                    }
                }
                else if (dx == 0)		//y ekseni üzerinde
                {
                    if (Y2 > Y1)
                    {
                        returnangle = 100;
                    }
                    else
                    {
                        returnangle = 300;
                    }
                }
            }
            return returnangle;
        }
    }
}
