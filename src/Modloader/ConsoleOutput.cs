using System;
using System.IO;

namespace Modloader
{
    public static class ConsoleOutput
    {
        private static TextWriter sDefaultOut;

        /// <summary>
        /// Does nothing until Disable has saved a writer.
        /// </summary>
        public static void Enable()
        {
            if (sDefaultOut != null)
            {
                Console.SetOut(sDefaultOut);
            }
        }

        public static void Disable()
        {
            // Only the first Disable saves the writer, so Enable always brings the console back.
            if (sDefaultOut == null)
            {
                sDefaultOut = Console.Out;
            }

            Console.SetOut(new NulTextWriter());
        }
    }
}
