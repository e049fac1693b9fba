/*
 * Maps a single character to a substitute character through a fixed lookup table and returns it as
 * a one-character string. All 26 uppercase letters, all 26 lowercase letters, the ten digits and
 * the characters '_', '-' and '.' each have a listed replacement. Every other character is
 * returned as it is. The class holds no fields, so calls do not affect one another and can come in
 * any order.
 */
using System;
namespace _valmeTia
{
    /// <summary>
    /// Stateless holder for the substitution table.
    /// </summary>
    class chariStan
    {
        /// <summary>
        /// Finds a in one switch and wraps the chosen char in a string; for example, 'A' gives "0"
        /// and 'a' gives "Q".
        /// </summary>
        public String charistan(Char a, int t)
        {



            // The '!' start value is never returned, because every branch, the default included,
            // assigns c.
            Char c = '!';
            // Matching is case-sensitive and compares exact char values, so uppercase and
            // lowercase forms of a letter go to different branches.
            switch (a)
            {
                // Uppercase 'A' through 'J' map in order to the digits '0' through '9', and 'K'
                // onward continue with lowercase letters starting at 'a'.
                case 'A':
                    c = '0';
                    break;
                case '_':
                    c = 'R';
                    break;
                case 'B':
                    c = '1';
                    break;
                case 'C':
                    c = '2';
                    break;
                case 'D':
                    c = '3';
                    break;
                case 'E':
                    c = '4';
                    break;
                case 'F':
                    c = '5';
                    break;
                case 'G':
                    c = '6';
                    break;
                case 'H':
                    c = '7';
                    break;
                case 'I':
                    c = '8';
                    break;
                case 'J':
                    c = '9';
                    break;
                case 'K':
                    c = 'a';
                    break;
                case 'L':
                    c = 'b';
                    break;
                case 'M':
                    c = 'c';
                    break;
                case 'N':
                    c = 'd';
                    break;
                case 'O':
                    c = 'e';
                    break;
                case 'P':
                    c = 'f';
                    break;
                case 'Q':
                    c = 'g';
                    break;
                case 'R':
                    c = 'h';
                    break;
                case 'S':
                    c = 'i';
                    break;
                case 'T':
                    c = 'j';
                    break;
                case 'U':
                    // 'U' maps to '%' rather than a letter. '%' has no case of its own and passes
                    // through unchanged, so an output of "%" can come from either 'U' or '%'.
                    c = '%';
                    break;
                case 'V':
                    c = 'l';
                    break;
                case 'Y':
                    c = 'm';
                    break;
                case 'X':
                    c = 'n';
                    break;
                case 'Z':
                    c = 'o';
                    break;
                // Digits map to lowercase letters, '1' through '7' to 'p' through 'v', then '8' to
                // 'y', '9' to 'x' and '0' to 'z'.
                case '1':
                    c = 'p';
                    break;
                case '2':
                    c = 'q';
                    break;
                case '3':
                    c = 'r';
                    break;
                case '4':
                    c = 's';
                    break;
                case '5':
                    c = 't';
                    break;
                case '6':
                    c = 'u';
                    break;
                case '7':
                    c = 'v';
                    break;
                case '8':
                    c = 'y';
                    break;
                case '9':
                    c = 'x';
                    break;
                case '0':
                    c = 'z';
                    break;

                // Lowercase letters mostly map to uppercase letters, but 'n', 'o' and 'v' map to
                // the punctuation marks '*', '?' and '.'.
                case 'a':
                    c = 'Q';
                    break;
                case 'b':
                    c = 'F';
                    break;
                case 'c':
                    c = 'G';
                    break;
                case 'd':
                    c = 'H';
                    break;
                case 'e':
                    c = 'I';
                    break;
                case 'f':
                    c = 'J';
                    break;
                case 'g':
                    c = 'K';
                    break;
                case 'h':
                    c = 'L';
                    break;
                case 'i':
                    c = 'M';
                    break;
                case 'j':
                    c = 'N';
                    break;
                case 'k':
                    c = 'O';
                    break;
                case 'l':
                    c = 'P';
                    break;
                case 'm':
                    c = 'A';
                    break;
                case 'n':
                    c = '*';
                    break;
                case 'o':
                    c = '?';
                    break;
                case 'p':
                    c = 'T';
                    break;
                case 'q':
                    c = 'U';
                    break;
                case 'r':
                    c = 'V';
                    break;
                case 's':
                    c = 'Y';
                    break;
                case 't':
                    c = 'X';
                    break;
                case 'u':
                    c = 'Z';
                    break;
                case 'v':
                    c = '.';

                    break;
                case 'y':
                    c = 'w';
                    break;
                case 'x':
                    c = 'C';
                    break;
                case 'z':
                    c = 'D';
                    break;
                case 'w':
                    c = 'k';
                    break;
                // 'W' is listed apart from the other uppercase letters and maps to 'B'.
                case 'W':
                    c = 'B';
                    break;

                // '-' and '.' are the only punctuation inputs with their own cases besides '_'.
                case '-':
                    c = 'E';
                    break;

                case '.':
                    c = 'S';
                    break;

                // Any character not listed above, such as a space or '!', is returned unchanged.
                default:
                    c = a;
                    break;
            }


            // Returns a new one-character string; a result is never empty.
            return c.ToString();
        }
    }
}
