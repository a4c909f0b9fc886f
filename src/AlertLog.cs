/*
 * Writes a plain-text log. The constructor resolves the path, creates its folder and overwrites
 * the file with a header line, and each Write appends one timestamped line. IO and permission
 * errors are swallowed, so logging never interrupts the app.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace LanmeLio.BtBattery
{
    // -alertlog PATH: one timestamped line per alert, notification, scan, start and exit.
    internal sealed class AlertLog
    {
        private readonly string path;

        public AlertLog(string path)
        {
            this.path = Path.GetFullPath(path);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(this.path));
                // The file is overwritten each run and begins with a UTF-8 byte order mark.
                // Appends omit the mark, so it appears only once.
                File.WriteAllText(this.path,
                    "# " + Kit.AppInfo.Banner + " alert log, started "
                    + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n",
                    new UTF8Encoding(true));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void Write(string kind, string text)
        {
            try
            {
                // The kind is padded to 7 characters so the text column lines up; for example,
                // "SCAN" becomes "SCAN" plus three spaces.
                File.AppendAllText(path,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + "  " + kind.PadRight(7) + " " + text + "\r\n", new UTF8Encoding(false));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
