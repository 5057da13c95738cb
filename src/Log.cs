/*
 * Appends one timestamped line per call, opening and closing the file each time so nothing waits
 * in a buffer. Stamps use local time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace IxdeVio
{
    // launcher.log: 每步一行, 带时间
    public class Log
    {
        readonly string path;

        public Log(string path)
        {
            this.path = path;
        }

        public void Say(string text)
        {
            File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + "  " + text + Environment.NewLine, new UTF8Encoding(false));
        }
    }
}
