/*
 * Checks that text written after two ConsoleOutput.Disable calls in a row does not reach the
 * console, and that a single Enable brings it back, by pointing Console.Out at a StringWriter; the
 * finally restores the real writer so later tests still reach the console.
 */
using System;
using System.IO;
using Xunit;

namespace Modloader.Tests
{
    public class ConsoleOutputTests
    {
        [Fact]
        public void EnableBringsTheConsoleBackAfterTwoDisables()
        {
            TextWriter original = Console.Out;
            StringWriter console = new StringWriter();
            Console.SetOut(console);
            try
            {
                ConsoleOutput.Disable();
                ConsoleOutput.Disable();
                Console.Write("hidden");
                ConsoleOutput.Enable();
                Console.Write("shown");
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.Contains("shown", console.ToString());
            Assert.DoesNotContain("hidden", console.ToString());
        }
    }
}
