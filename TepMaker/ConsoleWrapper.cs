using System;
using Tekla.Structures.ObreZa.Objects;

namespace TepMaker
{
    /// <summary>
    /// Writes each line to the console.
    /// </summary>
    internal class ConsoleWrapper : IConsoleWrapper
    {
        public void WriteLine(string s)
        {
            Console.WriteLine(s);
        }
    }
}
