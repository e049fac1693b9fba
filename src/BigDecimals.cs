/*
 * Does arithmetic on signed decimal numbers held as strings such as "-12.5", so precision is not
 * limited by double or decimal. Add scales both operands to a shared number of fraction digits and
 * sums them as BigInteger. Subtract, the mixed-sign branch of AddIntegerAndFractionParts and the
 * signed cases of SubtractIntegerAndFractionParts all reduce to Add by moving signs. Multiply
 * strips signs and points, multiplies digit arrays and reinserts the point. Divide scales the
 * dividend by a power of ten before BigInteger division. Most public operations log their operands
 * to the active AutoCAD editor through WriteMessage.
 */
using System;

using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Internal;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System.Numerics;

namespace _valmeTia
{
    public class BigDecimals
    {
        /// <summary>
        /// These fields are read when an instance is created, so construction needs an open active
        /// document; the editor field dereferences MdiActiveDocument directly, and WriteMessage
        /// writes to that captured editor.
        /// </summary>
        Autodesk.Civil.ApplicationServices.CivilDocument civDoc = CivilApplication.ActiveDocument;
        Autodesk.AutoCAD.ApplicationServices.Document acadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        Database db = HostApplicationServices.WorkingDatabase;

        #region ADD

        /// <summary>
        /// Adds unsigned integer and fraction digits separately with AddIntegers and moves any
        /// fraction overflow into the integer part. Only same-sign inputs are finished here; a
        /// mixed-sign pair is passed to Add with its signs restored.
        /// </summary>
        public string AddIntegerAndFractionParts(string n1, string n2)
        {
            WriteMessage("Decimal Sum: " + n1 + " and " + n2);

            bool isNegative1 = n1.StartsWith("-");
            bool isNegative2 = n2.StartsWith("-");
            if (isNegative1)
                n1 = n1.Substring(1);
            if (isNegative2)
                n2 = n2.Substring(1);

            int dotIndex1 = n1.IndexOf('.');
            int dotIndex2 = n2.IndexOf('.');

            string intPart1 = dotIndex1 >= 0 ? n1.Substring(0, dotIndex1) : n1;
            // A missing point gives a fraction of "0", so "3" + "4" returns "7.0" and the result
            // always contains a point.
            string fracPart1 = dotIndex1 >= 0 ? n1.Substring(dotIndex1 + 1) : "0";
            string intPart2 = dotIndex2 >= 0 ? n2.Substring(0, dotIndex2) : n2;
            string fracPart2 = dotIndex2 >= 0 ? n2.Substring(dotIndex2 + 1) : "0";

            int maxFracLength = Math.Max(fracPart1.Length, fracPart2.Length);
            fracPart1 = fracPart1.PadRight(maxFracLength, '0');
            fracPart2 = fracPart2.PadRight(maxFracLength, '0');

            string intSum = AddIntegers(intPart1, intPart2);
            string fracSum = AddIntegers(fracPart1, fracPart2);

            // Fraction overflow shows up as one extra digit: 1.75 + 2.5 pads the fractions to 75
            // and 50, whose sum 125 is longer than 2, so the integer sum 3 becomes 4 and the
            // result is 4.25.
            if (fracSum.Length > maxFracLength)
            {
                intSum = AddIntegers(intSum, "1");
                fracSum = fracSum.Substring(1);
            }

            // Both negative means the sum of magnitudes gets a minus sign; exactly one negative
            // needs a real subtraction, which Add handles with signed BigIntegers.
            if (isNegative1 & isNegative2)
            {
                return $"-{intSum}.{fracSum}";
            }
            else if (isNegative1 | isNegative2)
            {
                string result = Add(isNegative1 ? "-" + n1 : n1, isNegative2 ? "-" + n2 : n2);
                return result;
            }
            return $"{intSum}.{fracSum}";
        }

        private bool IsValidNumber(string input)
        {
            // Accepts only digits and a minus whose first occurrence is at index 0, so "-12"
            // passes and "1.5" fails because of the point.
            return input.All(c => char.IsDigit(c) || (c == '-' && input.IndexOf(c) == 0));
        }

        /// <summary>
        /// Turns each operand into a scaled BigInteger by dropping the point after padding both
        /// fractions to the same length. It adds the two, then splits the sum back into integer and
        /// fraction digits. As in AddIntegerAndFractionParts, an operand without a point gets the
        /// fraction "0", so the result always has a point.
        /// </summary>
        public string Add(string n1, string n2)
        {
            WriteMessage("Decimal Sum: " + n1 + " and " + n2);

            bool isNegative1 = n1.StartsWith("-");
            bool isNegative2 = n2.StartsWith("-");
            if (isNegative1)
                n1 = n1.Substring(1);
            if (isNegative2)
                n2 = n2.Substring(1);

            int dotIndex1 = n1.IndexOf('.');
            int dotIndex2 = n2.IndexOf('.');

            string intPart1 = dotIndex1 >= 0 ? n1.Substring(0, dotIndex1) : n1;
            string fracPart1 = dotIndex1 >= 0 ? n1.Substring(dotIndex1 + 1) : "0";
            string intPart2 = dotIndex2 >= 0 ? n2.Substring(0, dotIndex2) : n2;
            string fracPart2 = dotIndex2 >= 0 ? n2.Substring(dotIndex2 + 1) : "0";

            // Align fractional parts by padding with zeros
            int maxFracLength = Math.Max(fracPart1.Length, fracPart2.Length);
            fracPart1 = fracPart1.PadRight(maxFracLength, '0');
            fracPart2 = fracPart2.PadRight(maxFracLength, '0');

            // Convert fractional parts to a single integer for calculation
            BigInteger num1 = BigInteger.Parse(intPart1 + fracPart1);
            BigInteger num2 = BigInteger.Parse(intPart2 + fracPart2);

            // Dividing by 10^maxFracLength undoes the scaling: 1.5 + -0.25 gives 150 and -25 with
            // divisor 100, the sum 125 splits into 1 and 25, and the result is 1.25.
            BigInteger divisor = BigInteger.Pow(10, maxFracLength);

            // Apply signs
            if (isNegative1) num1 = -num1;
            if (isNegative2) num2 = -num2;

            // Perform addition
            BigInteger result = num1 + num2;

            // Convert result back to decimal format
            BigInteger integerPart = BigInteger.Divide(result, divisor);
            // BigInteger division truncates toward zero and the remainder takes the dividend's
            // sign, so the fraction digits are taken as an absolute value: -125 gives integer -1
            // and fraction 25, which is -1.25.
            BigInteger fractionalPart = BigInteger.Abs(result % divisor);

            // Format the fractional part with padding
            string formattedFrac = fractionalPart.ToString().PadLeft(maxFracLength, '0');

            // When the integer part is zero its own sign is lost, so the minus is added back here:
            // -0.5 + 0.25 gives -25, integer 0 and fraction 25, which is -0.25.
            string sign = (result.Sign < 0 && integerPart.IsZero) ? "-" : "";
            return $"{sign}{integerPart}.{formattedFrac}";
        }

        // Helper method to subtract integer strings
        private string SubtractBigIntegers(string n1, string n2)
        {
            // Works only on integer strings; BigInteger.Parse with default styles throws
            // FormatException for a string containing a point.
            BigInteger num1 = BigInteger.Parse(n1);
            BigInteger num2 = BigInteger.Parse(n2);
            return (num1 - num2).ToString();
        }

        /// <summary>
        /// Rewrites n1 - n2 as n1 + (-n2), stripping a leading minus from n2 instead of doubling
        /// it, so 5 - -2 becomes Add("5", "2") and returns "7.0".
        /// </summary>
        public string Subtract(string n1, string n2)
        {
            WriteMessage("Decimal Subtraction: " + n1 + " and " + n2);

            string ret = string.Empty;
            string content = string.Empty;


            if (n2.StartsWith("-"))
            {
                ret = Add(n1, n2.Substring(1));
                content = n1 + ", " + n2;
            }
            else
            {
                ret = Add(n1, "-" + n2);
                content = n1 + ", " + "-" + n2;
            }
            WriteMessage("content: " + content + ", result: " + ret);
            return ret;
        }



        /// <summary>
        /// Subtracts unsigned decimals digit by digit, putting the larger operand first according
        /// to IsSmaller and adding a minus when the operands were swapped. Unlike Add, trailing
        /// fraction zeros and a bare point are trimmed, so the result has no point when the
        /// fraction is zero.
        /// </summary>
        public string SubtractDigitByDigit(string n1, string n2)
        {
            WriteMessage("Decimal Subtraction: " + n1 + " and " + n2);
            bool isNegative = false;

            // Ensure n1 is greater than n2
            if (IsSmaller(n1, n2))
            {
                isNegative = true;
                string temp = n1;
                n1 = n2;
                n2 = temp;
            }

            int dotIndex1 = n1.IndexOf('.');
            int dotIndex2 = n2.IndexOf('.');

            string intPart1 = dotIndex1 >= 0 ? n1.Substring(0, dotIndex1) : n1;
            string fracPart1 = dotIndex1 >= 0 ? n1.Substring(dotIndex1 + 1) : "";
            string intPart2 = dotIndex2 >= 0 ? n2.Substring(0, dotIndex2) : n2;
            string fracPart2 = dotIndex2 >= 0 ? n2.Substring(dotIndex2 + 1) : "";

            int maxFracLength = Math.Max(fracPart1.Length, fracPart2.Length);
            fracPart1 = fracPart1.PadRight(maxFracLength, '0');
            fracPart2 = fracPart2.PadRight(maxFracLength, '0');

            StringBuilder fracResult = new StringBuilder();
            bool borrow = false;

            // Subtract fractional parts
            for (int i = maxFracLength - 1; i >= 0; i--)
            {
                int digit1 = fracPart1[i] - '0';
                int digit2 = fracPart2[i] - '0';

                if (borrow)
                {
                    digit1 -= 1;
                    borrow = false;
                }

                if (digit1 < digit2)
                {
                    digit1 += 10;
                    borrow = true;
                }

                fracResult.Insert(0, (digit1 - digit2));
            }

            StringBuilder intResult = new StringBuilder();
            int len1 = intPart1.Length;
            int len2 = intPart2.Length;
            borrow = false;

            // Subtract integer parts
            for (int i = 0; i < Math.Max(len1, len2); i++)
            {
                int digit1 = i < len1 ? intPart1[len1 - 1 - i] - '0' : 0;
                int digit2 = i < len2 ? intPart2[len2 - 1 - i] - '0' : 0;

                if (borrow)
                {
                    digit1 -= 1;
                    borrow = false;
                }

                if (digit1 < digit2)
                {
                    digit1 += 10;
                    borrow = true;
                }
                intResult.Insert(0, digit1 - digit2);
            }

            // Remove leading zeros from integer part
            string formattedInt = intResult.ToString().TrimStart('0');

            // Remove trailing zeros from fractional part
            string formattedFrac = fracResult.ToString().TrimEnd('0');

            // Reconstruct the final result
            string result = (formattedInt == "" ? "0" : formattedInt) + (formattedFrac == "" ? "" : "." + formattedFrac);

            if (isNegative)
                result = "-" + result;

            return result;
        }


        /// <summary>
        /// Removes both signs and picks a case from them: (-a) - (-b) becomes b - a through
        /// Subtract, (-a) - b becomes -(a + b), and a - (-b) becomes a + b through Add. Only two
        /// unsigned operands are subtracted here digit by digit.
        /// </summary>
        public string SubtractIntegerAndFractionParts(string n1, string n2)
        {
            WriteMessage("Decimal Subtraction: " + n1 + " and " + n2);
            bool isNegative1 = n1.StartsWith("-");
            bool isNegative2 = n2.StartsWith("-");
            if (isNegative1)
                n1 = n1.Substring(1);
            if (isNegative2)
                n2 = n2.Substring(1);

            if (isNegative1 & isNegative2)
            {
                return Subtract(n2, n1);
            }
            else if (isNegative1)
            {
                return "-" + Add(n1, n2);
            }
            else if (isNegative2)
            {
                return Add(n1, n2);
            }
            else
            {
                int dotIndex1 = n1.IndexOf('.');
                int dotIndex2 = n2.IndexOf('.');

                string intPart1 = dotIndex1 >= 0 ? n1.Substring(0, dotIndex1) : n1;
                string fracPart1 = dotIndex1 >= 0 ? n1.Substring(dotIndex1 + 1) : "0";
                string intPart2 = dotIndex2 >= 0 ? n2.Substring(0, dotIndex2) : n2;
                string fracPart2 = dotIndex2 >= 0 ? n2.Substring(dotIndex2 + 1) : "0";

                int maxFracLength = Math.Max(fracPart1.Length, fracPart2.Length);
                fracPart1 = fracPart1.PadRight(maxFracLength, '0');
                fracPart2 = fracPart2.PadRight(maxFracLength, '0');

                // The operands are swapped so that the larger one is on top; this lets the digit
                // loops assume a non-negative difference, and the minus is restored at the end.
                bool isNegative = IsSmaller(n1, n2);
                if (isNegative)
                {
                    var temp = n1;
                    n1 = n2;
                    n2 = temp;
                    temp = fracPart1;
                    fracPart1 = fracPart2;
                    fracPart2 = temp;
                    temp = intPart1;
                    intPart1 = intPart2;
                    intPart2 = temp;
                }

                // Worked case 3.2 - 1.45: the fractions 20 and 45 give 75 with a borrow out, the
                // integers give 3 - 1 - 1 = 1, and the result is 1.75; with equal fractions the
                // fraction trims to nothing and no point is written.
                string fracDifference = SubtractFractions(fracPart1, fracPart2, out bool borrow);
                string intDifference = SubtractIntegers(intPart1, intPart2, borrow);
                if (intDifference == "") intDifference = "0";

                fracDifference = fracDifference.TrimEnd('0');
                if (fracDifference == "") fracDifference = "0";

                string output = intDifference + (fracDifference == "0" ? "" : "." + fracDifference);
                return (isNegative ? "-" : "") + output;
            }
        }

        /// <summary>
        /// Compares the aligned forms with string.Compare, so 9.5 against 10.25 becomes 09.50
        /// against 10.25 and is reported as smaller.
        /// </summary>
        private bool IsSmaller(string n1, string n2)
        {
            AlignNumbers(ref n1, ref n2);
            return string.Compare(n1, n2) < 0;
        }

        /// <summary>
        /// Pads integer parts on the left and fraction parts on the right to a shared width, and
        /// always writes a point: 7 and 12 become "07." and "12.".
        /// </summary>
        private void AlignNumbers(ref string n1, ref string n2)
        {
            int dotIndex1 = n1.IndexOf('.');
            int dotIndex2 = n2.IndexOf('.');

            string intPart1 = dotIndex1 >= 0 ? n1.Substring(0, dotIndex1) : n1;
            string fracPart1 = dotIndex1 >= 0 ? n1.Substring(dotIndex1 + 1) : "";
            string intPart2 = dotIndex2 >= 0 ? n2.Substring(0, dotIndex2) : n2;
            string fracPart2 = dotIndex2 >= 0 ? n2.Substring(dotIndex2 + 1) : "";

            int maxIntLength = Math.Max(intPart1.Length, intPart2.Length);
            int maxFracLength = Math.Max(fracPart1.Length, fracPart2.Length);

            n1 = intPart1.PadLeft(maxIntLength, '0') + "." + fracPart1.PadRight(maxFracLength, '0');
            n2 = intPart2.PadLeft(maxIntLength, '0') + "." + fracPart2.PadRight(maxFracLength, '0');
        }

        /// <summary>
        /// Subtracts n2 and an incoming borrow from n1 from the right. The caller must ensure n1 is
        /// at least n2 plus the borrow; otherwise a borrow stays set after all digits are used and
        /// the loop never ends.
        /// </summary>
        private string SubtractIntegers(string n1, string n2, bool borrow)
        {
            StringBuilder result = new StringBuilder();
            int i = n1.Length - 1, j = n2.Length - 1, b = borrow ? 1 : 0;

            while (i >= 0 || j >= 0 || b > 0)
            {
                int d1 = i >= 0 ? n1[i--] - '0' : 0;
                int d2 = j >= 0 ? n2[j--] - '0' : 0;
                int diff = d1 - d2 - b;

                if (diff < 0)
                {
                    diff += 10;
                    b = 1;
                }
                else
                {
                    b = 0;
                }

                result.Append(diff);
            }

            char[] resultChars = result.ToString().ToCharArray();
            Array.Reverse(resultChars);
            string finalResult = new string(resultChars);

            // Leading zeros are trimmed, so equal operands give an empty string; callers turn that
            // into "0" or treat it as an empty remainder.
            return finalResult.TrimStart('0');
        }

        /// <summary>
        /// Expects f1 and f2 padded to the same length; the out parameter reports whether the
        /// highest fraction digit still needed a borrow from the integer part.
        /// </summary>
        private string SubtractFractions(string f1, string f2, out bool borrow)
        {
            StringBuilder result = new StringBuilder();
            int i = f1.Length - 1;
            borrow = false;

            while (i >= 0)
            {
                int d1 = f1[i] - '0';
                int d2 = f2[i] - '0';
                int diff = d1 - d2 - (borrow ? 1 : 0);

                if (diff < 0)
                {
                    diff += 10;
                    borrow = true;
                }
                else
                {
                    borrow = false;
                }

                result.Insert(0, diff);
                i--;
            }

            return result.ToString();
        }


        #endregion ADD
        #region MULTIPLY
        /// <summary>
        /// Multiplies the digit strings with the points removed, then places the point again using
        /// the sum of both operands' fraction digit counts. Trailing fraction zeros are kept, so
        /// 2.50 * 2 gives 5.00.
        /// </summary>
        public string Multiply(string n1, string n2)
        {
            WriteMessage("Çarpma: " + n1 + " and " + n2);

            // Handle signs
            int sign1 = n1[0] == '-' ? -1 : 1;
            int sign2 = n2[0] == '-' ? -1 : 1;
            bool isNegative = sign1 * sign2 == -1;

            // Remove decimal and signs for processing
            n1 = n1.TrimStart('-');
            n2 = n2.TrimStart('-');

            // Counts the digits after the point, for example 2 for "0.25", and 0 when there is no
            // point.
            int decimalPlaces1 = n1.Contains('.') ? n1.Length - n1.IndexOf('.') - 1 : 0;
            int decimalPlaces2 = n2.Contains('.') ? n2.Length - n2.IndexOf('.') - 1 : 0;

            n1 = n1.Replace(".", "");
            n2 = n2.Replace(".", "");

            // Perform multiplication
            string result = MultiplyIntegers(n1, n2);

            int totalDecimalPlaces = decimalPlaces1 + decimalPlaces2;
            if (totalDecimalPlaces > 0)
            {
                // Leading zeros ensure a digit before the point: 1.5 * -0.25 multiplies 15 by 025
                // to give 375, which is padded to 0375, gets its point after 3 places to become
                // 0.375, and is returned as -0.375.
                result = result.PadLeft(totalDecimalPlaces + 1, '0'); // Ensure enough leading zeros
                result = result.Insert(result.Length - totalDecimalPlaces, ".");
            }

            // Apply sign
            return (isNegative && result != "0") ? "-" + result.TrimEnd('.') : result.TrimEnd('.');
        }
        #endregion MULTIPLY

        #region DIVIDE
        /// <summary>
        /// Divides by turning both operands into integers, multiplying the dividend by 10^precision
        /// and using BigInteger division, which truncates rather than rounds. The point is then
        /// placed using precision plus the difference in fraction digits, so 2 / 3 gives
        /// 0.6666666666.
        /// </summary>
        public string Divide(string n1, string n2, int precision = 10)
        {
            // Only the literal "0" is caught here; another spelling of zero, such as "0.0",
            // reaches the BigInteger division, which throws DivideByZeroException.
            if (n2 == "0") throw new DivideByZeroException("Division by zero is not allowed.");

            // Handle signs
            bool isNegative = n1.StartsWith("-") ^ n2.StartsWith("-");
            n1 = n1.TrimStart('-');
            n2 = n2.TrimStart('-');

            int decimalPlaces1 = n1.Contains('.') ? n1.Length - n1.IndexOf('.') - 1 : 0;
            int decimalPlaces2 = n2.Contains('.') ? n2.Length - n2.IndexOf('.') - 1 : 0;

            n1 = n1.Replace(".", "");
            n2 = n2.Replace(".", "");

            // Adjust for decimal difference
            int decimalShift = decimalPlaces1 - decimalPlaces2;

            // Perform division with high precision
            BigInteger num1 = BigInteger.Parse(n1);
            BigInteger num2 = BigInteger.Parse(n2);
            // Raises precision to at least -decimalShift so the scale precision + decimalShift
            // never goes negative; 1 / 0.000000000001 has a shift of -12, so 12 is used and the
            // result is 1000000000000.
            precision = Math.Max(precision, -decimalShift);

            num1 *= BigInteger.Pow(10, precision);

            BigInteger quotient = num1 / num2;
            string result = quotient.ToString();

            // Position decimal correctly
            int decimalIndex = result.Length - (precision + decimalShift);
            if (decimalIndex > 0)
            {
                result = result.Insert(decimalIndex, ".");
            }
            else
            {
                result = "0." + new string('0', Math.Abs(decimalIndex)) + result;
            }

            // Trim zeros and apply sign
            result = result.TrimEnd('0').TrimEnd('.');
            return (isNegative && result != "0") ? "-" + result : result;
        }

        /// <summary>
        /// Long division on digit strings: each dividend digit joins the remainder and produces one
        /// quotient digit, and zeros are then appended for up to precision fraction digits until
        /// the remainder is empty. Worked case 7 / 2: the digit 7 gives 3 with remainder 1, then 10
        /// gives 5 with an empty remainder, so the result is 3.5.
        /// </summary>
        private string LongDivision(string dividend, string divisor, int precision)
        {
            StringBuilder result = new StringBuilder();
            StringBuilder remainder = new StringBuilder();
            bool decimalPointAdded = false;

            // Process the integer part of the dividend
            foreach (char digit in dividend)
            {
                remainder.Append(digit);
                AppendQuotient(result, remainder, divisor);
            }

            // Handle decimal part by adding zeros to the remainder
            while (precision > 0 && remainder.ToString().TrimStart('0') != "")
            {
                if (!decimalPointAdded)
                {
                    result.Append(".");
                    decimalPointAdded = true;
                }
                remainder.Append('0');
                AppendQuotient(result, remainder, divisor);
                precision--;
            }

            return result.ToString().TrimStart('0');
        }

        /// <summary>
        /// Finds the quotient digit by repeated subtraction, so it stays between 0 and 9 only while
        /// the remainder is less than ten times the divisor, which the digit-at-a-time feeding in
        /// LongDivision keeps.
        /// </summary>
        private void AppendQuotient(StringBuilder result, StringBuilder remainder, string divisor)
        {
            int quotientDigit = 0;
            while (CompareStrings(remainder.ToString(), divisor) >= 0)
            {
                SubtractFromRemainder(remainder, divisor);
                quotientDigit++;
            }
            result.Append(quotientDigit);
        }

        /// <summary>
        /// Uses the same right-to-left borrow loop and the same precondition as the three-argument
        /// SubtractIntegers.
        /// </summary>
        private string SubtractIntegers2(string n1, string n2, bool borrow)
        {
            StringBuilder result = new StringBuilder();
            int i = n1.Length - 1, j = n2.Length - 1, b = borrow ? 1 : 0;

            while (i >= 0 || j >= 0 || b > 0)
            {
                int d1 = i >= 0 ? n1[i--] - '0' : 0;
                int d2 = j >= 0 ? n2[j--] - '0' : 0;
                int diff = d1 - d2 - b;

                if (diff < 0)
                {
                    diff += 10;
                    b = 1;
                }
                else
                {
                    b = 0;
                }

                result.Append(diff);
            }

            char[] resultChars = result.ToString().ToCharArray();
            Array.Reverse(resultChars);
            string finalResult = new string(resultChars);

            return finalResult.TrimStart('0');
        }

        private string SubtractFractions2(string f1, string f2, out bool borrow)
        {
            StringBuilder result = new StringBuilder();
            int i = f1.Length - 1;
            borrow = false;

            while (i >= 0)
            {
                int d1 = f1[i] - '0';
                int d2 = f2[i] - '0';
                int diff = d1 - d2 - (borrow ? 1 : 0);

                if (diff < 0)
                {
                    diff += 10;
                    borrow = true;
                }
                else
                {
                    borrow = false;
                }

                result.Insert(0, diff);
                i--;
            }

            return result.ToString();
        }

        /// <summary>
        /// Performs the same length-first comparison as CompareStrings.
        /// </summary>
        private int CompareStrings2(string s1, string s2)
        {
            if (s1.Length > s2.Length) return 1;
            if (s1.Length < s2.Length) return -1;
            return string.Compare(s1, s2, StringComparison.Ordinal);
        }

        /// <summary>
        /// Replaces the remainder with remainder minus divisor; AppendQuotient calls this only when
        /// the remainder is not smaller, which meets the precondition of SubtractIntegers.
        /// </summary>
        private void SubtractFromRemainder(StringBuilder remainder, string divisor)
        {
            string result = SubtractIntegers(remainder.ToString(), divisor, false);
            remainder.Clear();
            remainder.Append(result.TrimStart('0'));
        }
        #endregion DIVIDE
        /// <summary>
        /// Adds unsigned digit strings from the right with a carry. The result can be one digit
        /// longer than the longer input, and AddIntegerAndFractionParts relies on this to detect a fraction carry.
        /// </summary>
        private static string AddIntegers(string n1, string n2)
        {
            StringBuilder result = new StringBuilder();
            int carry = 0;
            int i = n1.Length - 1, j = n2.Length - 1;

            // Leading zeros are not trimmed, so fraction strings keep their width: "05" + "01"
            // gives "06", which AddIntegerAndFractionParts needs for its length check.
            while (i >= 0 || j >= 0 || carry > 0)
            {
                int d1 = i >= 0 ? n1[i--] - '0' : 0;
                int d2 = j >= 0 ? n2[j--] - '0' : 0;
                int sum = d1 + d2 + carry;

                result.Append(sum % 10);
                carry = sum / 10;
            }

            // Reverse the string correctly
            char[] resultChars = result.ToString().ToCharArray();
            Array.Reverse(resultChars);
            return new string(resultChars);
        }

        /// <summary>
        /// Only joins the two parts with a point and does no arithmetic: ("3", "25") gives "3.25".
        /// </summary>
        private static string SubtractDecimalNumbers(string integerSum, string fractionalSum)
        {
            return integerSum + "." + fractionalSum;
        }

        /// <summary>
        /// The sign arguments only choose the operation: equal signs give Add(n1, "-" + n2) and
        /// different signs give Add(n1, n2), so ("5", 1, "3", 1) returns "2.0" and ("5", 1, "3",
        /// -1) returns "8.0".
        /// </summary>
        private string SubtractIntegers(string n1, int sign1, string n2, int sign2)
        {
            WriteMessage("Çıkar: " + n1 + " and " + n2);
            if (sign1 == sign2)
            {
                return Add(n1, "-" + n2);
            }
            else
            {
                return Add(n1, n2);
            }
        }

        /// <summary>
        /// Schoolbook multiplication into an array of len1 + len2 digits, enough for any product of
        /// the two lengths; 12 * 34 fills the array with 0, 4, 0, 8, which reads as 408.
        /// </summary>
        private string MultiplyIntegers(string n1, string n2)
        {
            int len1 = n1.Length;
            int len2 = n2.Length;
            int[] product = new int[len1 + len2];

            // Perform multiplication
            for (int i = len1 - 1; i >= 0; i--)
            {
                for (int j = len2 - 1; j >= 0; j--)
                {
                    int mul = (n1[i] - '0') * (n2[j] - '0');
                    // Digit i of n1 times digit j of n2 lands at position i + j + 1, and the carry
                    // is added to i + j, which is normalised when a later step writes that
                    // position.
                    int sum = mul + product[i + j + 1];

                    product[i + j + 1] = sum % 10; // Store the current digit
                    product[i + j] += sum / 10;    // Carry over remainder
                }
            }

            // Convert array to string
            StringBuilder result = new StringBuilder();
            foreach (int num in product)
            {
                // Skips the leading zeros left in the array; when every position is zero nothing
                // is appended, and "0" is returned.
                if (result.Length != 0 || num != 0) // Skip leading zeros
                    result.Append(num);
            }
            return result.Length == 0 ? "0" : result.ToString();
        }

        /// <summary>
        /// A longer string counts as the larger number, which only holds for strings without
        /// leading zeros, as the trimmed remainders in the division helpers are; equal lengths
        /// compare by ordinal character order.
        /// </summary>
        private int CompareStrings(string s1, string s2)
        {
            // Compare two numeric strings without padding
            if (s1.Length > s2.Length) return 1;
            if (s1.Length < s2.Length) return -1;
            return string.Compare(s1, s2, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns only the first precision fraction digits of n1 / n2 and drops the integer part:
        /// 7 / 4 with precision 3 starts from remainder 3 and yields 7, 5 and 0, giving "750". Both
        /// operands must fit int and long parsing.
        /// </summary>
        private string DivideFractionalPart(string n1, string n2, int precision)
        {
            // Convert the divisor to an integer
            int divisor = int.Parse(n2);

            string result = "";
            long remainder = long.Parse(n1) % divisor;

            for (int i = 0; i < precision; i++)
            {
                remainder *= 10;
                int quotientPart = (int)(remainder / divisor);
                result += quotientPart.ToString();
                remainder = remainder % divisor;
            }

            return result;
        }

        /// <summary>
        /// Adds a point if needed and pads with zeros to at least decimalPlaces fraction digits, so
        /// "3" with 2 gives "3.00"; longer fractions are left as they are.
        /// </summary>
        private string AdjustDecimalPlaces(string number, int decimalPlaces)
        {
            if (!number.Contains(".")) number += ".";
            int currentDecimalPlaces = GetDecimalPlaces(number);
            if (currentDecimalPlaces < decimalPlaces)
            {
                number = number.PadRight(number.Length + (decimalPlaces - currentDecimalPlaces), '0');
            }
            return number;
        }

        /// <summary>
        /// Counts the characters after the first point, so "12.345" gives 3 and "12" gives 0.
        /// </summary>
        private int GetDecimalPlaces(string number)
        {
            return number.Contains(".")
                ? number.Length - number.IndexOf('.') - 1
                : 0;
        }

        /// <summary>
        /// Surrounds the text with newlines so each message stands on its own line in the AutoCAD
        /// command window.
        /// </summary>
        private void WriteMessage(string message)
        {
            ed.WriteMessage("\n" + message + "\n");
        }

        /// <summary>
        /// Follows the same steps as Divide: sign by XOR, point removal, a power-of-ten scaled
        /// BigInteger quotient, point placement and zero trimming.
        /// </summary>
        public string DivideOptimized(string n1, string n2, int precision = 10)
        {
            if (n2 == "0") throw new DivideByZeroException("Division by zero is not allowed.");

            // Handle signs
            bool isNegative = n1.StartsWith("-") ^ n2.StartsWith("-");
            n1 = n1.TrimStart('-');
            n2 = n2.TrimStart('-');

            int decimalPlaces1 = n1.Contains('.') ? n1.Length - n1.IndexOf('.') - 1 : 0;
            int decimalPlaces2 = n2.Contains('.') ? n2.Length - n2.IndexOf('.') - 1 : 0;

            n1 = n1.Replace(".", "");
            n2 = n2.Replace(".", "");

            // Adjust for decimal difference
            int decimalShift = decimalPlaces1 - decimalPlaces2;

            // Perform division with high precision
            BigInteger num1 = BigInteger.Parse(n1);
            BigInteger num2 = BigInteger.Parse(n2);
            precision = Math.Max(precision, -decimalShift);

            num1 *= BigInteger.Pow(10, precision);

            BigInteger quotient = num1 / num2;
            string result = quotient.ToString();

            // Position decimal correctly
            int decimalIndex = result.Length - (precision + decimalShift);
            if (decimalIndex > 0)
            {
                result = result.Insert(decimalIndex, ".");
            }
            else
            {
                result = "0." + new string('0', Math.Abs(decimalIndex)) + result;
            }

            // Trim zeros and apply sign
            result = result.TrimEnd('0').TrimEnd('.');
            return (isNegative && result != "0") ? "-" + result : result;
        }
    }
}
