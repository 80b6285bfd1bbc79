/*
 * Integer helpers that find the greatest common divisor by Euclid's remainder loop and the least
 * common multiple by trying multiples.
 */
namespace PelveVik.Utils
{
    class calculations
    {
        public static int GCD(int num1, int num2)
        {
            if (num1 < num2)
            {
                int temp = num2; num2 = num1; num1 = temp;
            }

            int rem = 0;
            // For 18 and 12 the remainder is 6, then 12 and 6 leave 0, so 6 is returned.
            while (num2 != 0)
            {
                rem = num1 % num2;
                num1 = num2;
                num2 = rem;
            }

            return num1;
        }

        public static int LCM(int num1, int num2)
        {
            if (num1 < num2)
            {
                int temp = num2; num2 = num1; num1 = temp;
            }

            // For 4 and 6 this checks 6, then 12, and returns 12.
            for (int iter = 1; iter <= num2; iter++)
            {
                if ((num1 * iter) % num2 == 0)
                    return (iter * num1);
            }
            // If the smaller value is below one, the loop never runs and that value is returned.
            return num2;
        }
    }
}
