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
            // Calling Disable twice saves the null writer, so Enable can no longer bring the
            // console back.
            sDefaultOut = Console.Out;

            Console.SetOut(new NulTextWriter());
        }
    }
}
