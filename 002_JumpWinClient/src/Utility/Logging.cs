/*
 * Appends one tab-separated entry, holding a timestamp, the function name and the message, to
 * Log.txt in the Jump Desktop folder under local application data. IOException failures are
 * ignored, so logging never interrupts the caller.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace JumpWinClient.Utility
{
    public static class Logging
    {
        public static string c_fileName = "Log.txt";
        public static string c_filePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) 
            + "\\Jump Desktop\\";
        
        // Static Methods
        public static void Log(string str, String functionName)
        {
            try
            {

                // OpenOrCreate followed by a seek to the end makes every call append instead of
                // overwrite.
                FileStream file = new FileStream(c_filePath + c_fileName, FileMode.OpenOrCreate);
                file.Seek(0, SeekOrigin.End);
                StreamWriter streamWriter = new StreamWriter(file);

                StringBuilder log = new StringBuilder();
                log.Append(DateTime.Now.ToString());
                log.Append('\t');
                log.Append(functionName + '\t');
                // WriteLine also appends a line break after this newline, so each entry is
                // followed by a blank line.
                log.Append(str + '\n');

                streamWriter.WriteLine(log.ToString());
                streamWriter.Flush();

                // The writer is disposed before the stream beneath it.
                streamWriter.Dispose();
                file.Dispose();
            }

            // Hides exception, don't show error dialog
            catch (IOException)
            {}
        }
    }
}
