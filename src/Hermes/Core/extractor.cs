/*
 * Writes the starting material for an exam into the student's folder. A single lazily created
 * instance lists the entry assembly's embedded resources once. SaveAllLoadTo then creates the exam
 * folder, writes a student data file and a marks template, and copies each listed resource into
 * the folder as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Dratanix;


namespace Hermes.Core {
    public class Extractor {

        private static Extractor extractor;

        private Extractor() {
            Files = new string[0];
            CompileLoad();    
        }

        public string[] Files { get; private set; }

        /// <summary>
        /// The first call builds the instance and reads the resource list; later calls return the
        /// same instance, so Files is fixed for the life of the process.
        /// </summary>
        public static Extractor Get() {
            if (extractor == null) {
                extractor = new Extractor();
            }
            return extractor;
        }

        /// <summary>
        /// Any exception while reading resource names is swallowed, which leaves Files as the empty
        /// array set in the constructor, so later saves copy no resources.
        /// </summary>
        private void CompileLoad() {
            string[] resources = new string[0];
            try {
                resources = Assembly.GetEntryAssembly().GetManifestResourceNames();

                if (resources.Length > 0) {
                    List<string> accepted_file_list = new List<string>();
                    foreach (string resource in resources) {
                        // Exclude some resources from SaveAllLoadTo
                        if (!resource.EndsWith("app_icon.png")) {
                            accepted_file_list.Add(resource);
                        }
                    }

                    Files = accepted_file_list.ToArray();
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Example: resource Dratanix.src.main.txt is saved as src.main.txt under path; a name
        /// without the Dratanix. prefix keeps its full name. An existing file with that name is
        /// overwritten.
        /// </summary>
        public void SaveTo(string path, string resourceName) {
            string namespaceName = AppInfo.Name;
            string filename = resourceName;

            if (filename.StartsWith(namespaceName + ".")) {
                filename = filename.Substring(namespaceName.Length + 1);
            }
            filename = Path.Combine(path, filename);

            using (StreamReader resourceInReader = new StreamReader(
                Assembly.GetEntryAssembly().GetManifestResourceStream(resourceName))) {

                using (StreamWriter fileOutWriter = new StreamWriter(filename)) {
                    // The resource is copied line by line as text, so every written line ends with
                    // the writer's newline, whatever the resource's own line endings are.
                    string tmpline = resourceInReader.ReadLine();
                    while (tmpline != null) {
                        fileOutWriter.WriteLine(tmpline);
                        tmpline = resourceInReader.ReadLine();
                    }
                }
            }
        }

        public void SaveAllLoadTo(ExamStatus examStatus) {
            // The folder must exist before the writers below open files in it. The generated files
            // are written first, so a resource whose saved name matches one of them overwrites it.
            Directory.CreateDirectory(examStatus.Path);
            GenerateStudentDataTextFile(examStatus.Path, examStatus);
            GenerateStudentMarksTextFile(examStatus.Path, examStatus);

            foreach(string file in Files) {
                SaveTo(examStatus.Path, file);
            }
        }

        private void GenerateStudentDataTextFile(string path, ExamStatus status) {
            using (StreamWriter fileOutWriter = new StreamWriter(Path.Combine(path, PackCommon.StudentExamDataFile))) {
                // The file starts with a blank line, followed by the ExamStatus text: the student
                // data, a blank line and the folder path.
                fileOutWriter.WriteLine();
                fileOutWriter.WriteLine(status.ToString());
            }
        }

        private void GenerateStudentMarksTextFile(string path, ExamStatus status) {
            using (StreamWriter fileOutWriter = new StreamWriter(Path.Combine(path, PackCommon.StudentExamMarksFile))) {
                fileOutWriter.WriteLine("===");
                fileOutWriter.WriteLine("NIF: " + status.StudentData.Nif);
                fileOutWriter.Write("Nombre: " + status.StudentData.Surname);
                fileOutWriter.WriteLine(", " + status.StudentData.Name);
                fileOutWriter.WriteLine("e.Mail: " + status.StudentData.Email);
                
                // The explicit \n plus WriteLine leaves a blank line after the header.
                fileOutWriter.WriteLine("===\n");

                // Ten numbered lines, Pregunta 1 to Pregunta 10, each left empty after the colon
                // for a mark.
                for (int i=0; i < 10; i++) {
                    fileOutWriter.WriteLine(string.Format("Pregunta {0} : ", (i+1)));
                }
                fileOutWriter.WriteLine("\nNota       : ");
            }
        }
    }
}
