namespace Lantedex.Utils
{
    using System;

    public static class PrintExtensions
    {
        /// <summary>
        /// Writes the object to the console.
        /// </summary>
        public static void Print(this object item)
        {
            Console.WriteLine(item);
        }
    }
}
