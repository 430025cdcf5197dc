/*
 * Writes the cleanup classes' log lines to the writer it is given. Program hands it Console.Out,
 * so after a LOG= redirect its lines land in the log file in order with Program's own lines.
 */
using System.IO;

namespace Talvavan.InstallUtilities
{
    public class TextLogger
    {
        private readonly TextWriter writer;

        public TextLogger(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Log(string format, params object[] args)
        {
            writer.WriteLine(format, args);
        }
    }
}
