/*
 * Appends an exception's full text to the given file, prefixed by local time in dd-MM-yyyy
 * HH:mm:ss form.
 */
using System;
using System.IO;

namespace ElviZa
{
    public class cGlobal
    {
        public static void writeLog(Exception ex, string path)
        {
            File.AppendAllText(path, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + " " + ex + Environment.NewLine);
        }
    }
}
