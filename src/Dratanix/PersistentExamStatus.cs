/*
 * Keeps an in-progress exam on disk so it can be resumed: Save writes the student fields, path and
 * start time as key=value lines to a config file in the user profile's .config folder, Load reads
 * them back into a new ExamStatus, and Remove deletes that file. Load returns null when the file
 * is absent or unreadable, or lacks a nif, surname or start value.
 */
using System;
using System.IO;

namespace Dratanix
{
    static class PersistentExamStatus
    {
        /// <summary>
        /// For example, an AppInfo.Name of "Exam" gives ".exam.cfg".
        /// </summary>
        private static readonly string CfgFileName = string.Concat(".", AppInfo.Name.ToLower(), ".cfg");
        private const string CfgDirName = ".config";

        private const string FieldNif = "nif";
        private const string FieldSurname = "surname";
        private const string FieldName = "name";
        private const string FieldEmail = "email";
        private const string FieldPath = "path";
        private const string FieldStart = "start";

        /// <summary>
        /// Round-trip format; Save writes Start in UTC with it so Load can parse it back and
        /// convert it to local time.
        /// </summary>
        private const string DateTimeFormat = "o";

        public static void Remove(ExamStatus examStatus)
        {
            var fileName =  BuildCfgFileName();

            try
            {
                // Any exception from the delete is ignored.
                File.Delete(fileName);
            }
            catch (Exception)
            {
                //ignore
            }
        }

        public static void Save(ExamStatus examStatus)
        {
            var fileName = BuildCfgFileName();

            try
            {
                // Only Start is stored; End is not persisted and Load sets it equal to Start.
                string timeString = examStatus.Start.ToUniversalTime().ToString(DateTimeFormat);

                // An IO failure while writing is swallowed, so the caller gets no sign that the
                // state was not saved.
                using (var sw = new StreamWriter(fileName))
                {
                    sw.WriteLine(FieldNif + "=" + examStatus.StudentData.Nif);
                    sw.WriteLine(FieldSurname + "=" + examStatus.StudentData.Surname);
                    sw.WriteLine(FieldName + "=" + examStatus.StudentData.Name);
                    sw.WriteLine(FieldEmail + "=" + examStatus.StudentData.Email);
                    sw.WriteLine(FieldPath + "=" + examStatus.Path);
                    sw.WriteLine(FieldStart + "=" + timeString);
                }
            }
            catch (IOException)
            {
            }
        }

        public static ExamStatus Load()
        {
            ExamStatus r = null;

            // Fields default to empty, so a key absent from the file counts as missing in the
            // validity check below.
            string nif = "", surname = "", name = "", email = "", path = "", start = "";

            var fileName = BuildCfgFileName();

            try
            {
                // A missing file raises FileNotFoundException, which is an IOException, so Load
                // falls through and returns null.
                using (var sr = new StreamReader(fileName))
                {
                    var line = sr.ReadLine();
                    while (line != null)
                    {
                        line = line.Trim();

                        // Matching is by prefix, so a line such as "nifx=1" is also read as nif; a
                        // repeated key overwrites the earlier value.
                        if (line.StartsWith(FieldNif))
                        {
                            nif = ReadValueFrom(line);
                        }
                        else if (line.StartsWith(FieldSurname))
                        {
                            surname = ReadValueFrom(line);
                        }
                        else if (line.StartsWith(FieldName))
                        {
                            name = ReadValueFrom(line);
                        }
                        else if (line.StartsWith(FieldEmail))
                        {
                            email = ReadValueFrom(line);
                        }
                        else if (line.StartsWith(FieldPath))
                        {
                            path = ReadValueFrom(line);
                        }
                        else if (line.StartsWith(FieldStart))
                        {
                            start = ReadValueFrom(line);
                        }

                        line = sr.ReadLine();
                    }
                }
            }
            catch (IOException)
            {
            }


            // Name, email and path may be empty; nif must contain non-whitespace text.
            if (!string.IsNullOrWhiteSpace(nif) && !string.IsNullOrEmpty(surname) && !string.IsNullOrEmpty(start))
            {
                r = new ExamStatus(path, new StudentData(nif, surname, name, email));
                // A start value DateTime.Parse cannot read throws FormatException, which is not
                // caught here.
                r.End = r.Start = DateTime.Parse(start).ToLocalTime();
            }

            return r;
        }

        private static string ReadValueFrom(string line)
        {
            string r = "";

            line = line.Trim();

            // i > 0 rejects lines that begin with '='; only the first '=' splits, e.g. "path =
            // C:\a=b" yields "C:\a=b".
            int i = line.IndexOf('=');
            if (i>0)
            {
                r = line.Substring(i + 1).Trim();
            }

            return r;
        }

        private static string BuildCfgFileName()
        {
            var dirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), CfgDirName);
            var fileName = Path.Combine(dirPath, CfgFileName);

            // Creates the folder on each call if absent, so Save can open the file without a
            // separate check.
            Directory.CreateDirectory(dirPath);

            return fileName;
        }
    }
}
