// Stand-in for the maker's log file classes: a daily log (one file a prefix and day), a log with a
// chosen file name, and a reader for GB2312 text files.
using System;
using System.IO;
using System.Text;

namespace BravaLia.Pub
{
    public class DailyLogFileWriter
    {
        static readonly object sync = new object();
        readonly string dir;
        readonly string prefix;

        public DailyLogFileWriter(string dir, string prefix)
        {
            this.dir = dir;
            this.prefix = prefix;
        }

        public void Write(string dateStr, string text)
        {
            lock (sync)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, prefix + "_" + dateStr + ".log"), text);
            }
        }

        public void Close() { }
    }

    public class LogFileWriter
    {
        readonly string dir;
        StreamWriter writer;

        public LogFileWriter(string dir)
        {
            this.dir = dir;
        }

        public bool SetFileName(string name)
        {
            try
            {
                Directory.CreateDirectory(dir);
                StreamWriter opened = new StreamWriter(new FileStream(Path.Combine(dir, name), FileMode.Append, FileAccess.Write, FileShare.Read));
                Close();
                writer = opened;
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void Write(string text)
        {
            lock (this)
            {
                if (writer == null) return;
                writer.Write(text);
                writer.Flush();
            }
        }

        public void Close()
        {
            lock (this)
            {
                if (writer != null) writer.Close();
                writer = null;
            }
        }
    }

    public class LogFileReader
    {
        public string readFilestr_GB2312(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path, Encoding.GetEncoding("GB2312")) : "";
        }
    }
}
