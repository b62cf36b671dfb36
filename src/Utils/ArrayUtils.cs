/*
 * Array helpers that return new arrays instead of changing the ones passed in. Each method copies
 * the input into a List, applies one change and returns the list's array. The three add methods
 * treat a null input array as empty, while Remove returns a null array unchanged.
 */
using System;
using System.Collections.Generic;

namespace Daldevel.Utils
{
    public static class ArrayUtils
    {
        public static T[] AddAtBeginingToArray<T>(T[] array, T obj)
        {
            List<T> output;

            if (array == null)
            {
                output = new List<T>();
            }
            else
            {
                output = new List<T>(array);
            }

            // Inserting at index 0 shifts every existing element one place right, so [b, c] plus a
            // gives [a, b, c].
            output.Insert(0, obj);

            return output.ToArray();
        }

        public static T[] AddRangeToArray<T>(T[] array, T[] objects)
        {
            List<T> output;

            if (array == null)
            {
                output = new List<T>();
            }
            else
            {
                output = new List<T>(array);
            }

            output.AddRange(objects);

            return output.ToArray();
        }

        public static T[] AddToArray<T>(T[] array, T obj)
        {
            List<T> output;

            if (array == null)
            {
                output = new List<T>();
            }
            else
            {
                output = new List<T>(array);
            }

            output.Add(obj);

            return output.ToArray();
        }

        public static bool IsNullOrEmpty(Array array)
        {
            return array == null || array.Length == 0;
        }

        public static T[] Remove<T>(T[] array, T obj)
        {
            if (array == null)
            {
                return array;
            }

            List<T> output = new List<T>(array);

            // List.Remove drops only the first equal element, so [a, b, a] minus a gives [b, a]. A
            // value that is not present leaves a copy with the same content.
            output.Remove(obj);
            return output.ToArray();
        }

        public static string[] SortStringArray(string[] array)
        {
            List<String> output = new List<String>();

            output.AddRange(array);

            // The invariant culture keeps the order the same whatever the current thread's culture
            // is.
            output.Sort(StringComparer.InvariantCulture);

            return output.ToArray();
        }
    }
}
