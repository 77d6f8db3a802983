/*
 * Holds the exam session record and the constants shared by the exam code. ExamStatus pairs a
 * student's data with the folder the exam is written to and a start and end time. The window
 * builds it, persists it and passes it to the extractor and the packer, which read its Path and
 * StudentData.
 */
using System;

namespace Dratanix {
    static class AppInfo {
        public static string Name = "Dratanix";
        public static string Version = "1.1 20201010";
        public static string Author = "author@mail.example";
    }


    public class ExamStatus {

        public StudentData StudentData { get; private set; }
        public string Path { get; private set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        public ExamStatus(string path, StudentData studentData) {
            // If path == NIF/ => Path = NIF/.
            // Else Path = Path/NIF.
            string id = studentData.GetId();
            StudentData = studentData;
            Start = DateTime.Now;
            // End defaults to one hour after construction; the window later replaces Start and End
            // with network time.
            End = DateTime.Now.Add(TimeSpan.FromHours(1));
            // Example: path C:\Exams with id 12345678Z gives C:\Exams\12345678Z; passing
            // C:\Exams\12345678Z again keeps it, so a status rebuilt from its own Path does not
            // nest the id twice.
            if (path.EndsWith(id)) {
                this.Path = path;
            } else {
                this.Path = System.IO.Path.Combine(path, id);
            }
        }

        public override string ToString() {
            return StudentData.ToString() + "\n\n" + Path;
        }
    }

    static class PackCommon {
        public const string FileExtension = "exz";
        internal const string TimeStampEggFile = "egg.ts";
        internal const string InfoFile = "_exam_info.txt";
        /// <summary>
        /// Extractor writes both of these files into each exam folder.
        /// </summary>
        public const string StudentExamDataFile = "student_exam_data.txt";
        public const string StudentExamMarksFile = "notas.txt";
        internal const int ChecksumSizeInBytes = 64;
        internal const string Key = "";
        internal const string IV = "";
        internal static readonly byte[] Header = { 0xFE, 0xCB };
        internal static readonly DateTime Epoch = new DateTime(2011, 7, 22);
    }
}
