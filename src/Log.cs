/*
 * Appends timestamped lines to a per-day file in MainWindow.workParth, named yyyyMMdd plus .log,
 * and prunes old logs after every write. DPC takes text and ignores write errors. DPB takes raw
 * bytes, decodes them with code page 1251, and lets write errors reach the caller.
 */
using System;
using System.Text;
using System.IO;


namespace ZenmeVex
{
    class Log
    {

        /// <summary>
        /// Recomputed on every call, so a run that spans midnight moves to the new day's file.
        /// </summary>
        static public String LogFileDate = DateTime.Now.ToString("yyyyMMdd");


        static public void DPC(String str)
        {
            DateTime dt = DateTime.Now;
            LogFileDate = dt.ToString("yyyyMMdd");
            string fpath = MainWindow.workParth + LogFileDate + ".log";

            string stime = DateTime.Now.ToString();

            string str1 = (stime + ":  " + str + "\r\n");
            try
            {
                File.AppendAllText(fpath, str1);
            }
            catch { }

            // Deletes each *.log path that compares ordinally at or below the path named for 30
            // days ago. Because yyyyMMdd names sort like dates, this removes day logs 30 or more
            // days old.
            DateTime dtt = DateTime.Today;
            dtt = dtt.AddDays(-30);
            string DtToRemove = MainWindow.workParth + dtt.ToString("yyyyMMdd");
            DtToRemove += ".log";
            foreach (string fileLog in Directory.GetFiles(MainWindow.workParth, "*.log"))
            {
                if (String.CompareOrdinal(fileLog, DtToRemove) <= 0) File.Delete(fileLog);
            }

        }

        static public void DPB(Byte[] buf)
        {

            // Code page 1251 turns each byte into one character.
            Encoding encoding = Encoding.GetEncoding(1251);
            String str = encoding.GetString(buf);

            DateTime dt = DateTime.Now;
            LogFileDate = dt.ToString("yyyyMMdd");

            string fpath = MainWindow.workParth + LogFileDate + ".log";
            if (!File.Exists(fpath)) File.Create(fpath).Close();
            string stime = DateTime.Now.ToString();

            string str1 = (stime + ":  " + str + "\r\n");

            File.AppendAllText(fpath, str1);

            DateTime dtt = DateTime.Today;
            dtt = dtt.AddDays(-30);
            string DtToRemove = MainWindow.workParth + dtt.ToString("yyyyMMdd");
            DtToRemove += ".log";
            foreach (string fileLog in Directory.GetFiles(MainWindow.workParth, "*.log"))
            {
                if (String.CompareOrdinal(fileLog, DtToRemove) <= 0) File.Delete(fileLog);
            }

        }


    }
}
