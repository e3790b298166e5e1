/*
 * Discards all text: inherited writes end in the base Write(char), which does nothing;
 * ConsoleOutput.Disable installs it.
 */
using System.Text;
using System.IO;

namespace Modloader
{
    public sealed class NulTextWriter : System.IO.TextWriter
    {
        public NulTextWriter() : base()
        {
        }

        public override System.Text.Encoding Encoding
        {
          get { return System.Text.Encoding.UTF8; }
        }
    }
}
