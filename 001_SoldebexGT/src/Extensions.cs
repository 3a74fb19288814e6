/*
 * Returns a new string with the characters in random order, using a Fisher–Yates swap loop and a
 * fresh Random on each call.
 */
using System;

public static class Extensions
{
    public static string Shuffle(this string str)
    {
        char[] array = str.ToCharArray();
        Random rng = new Random();
        int n = array.Length;
        while (n > 1)
        {
            n--;
            int k = rng.Next(n + 1);
            char value = array[k];
            array[k] = array[n];
            array[n] = value;
        }
        return new string(array);
    }
}
