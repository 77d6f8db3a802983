using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Dratanix;
using Hermes.Ui;
using Xunit;

namespace Hermes.Tests {
    // Starts the NTP stand-in and keeps the user's status file as it was.
    public class TimeServerFixture : IDisposable {
        private readonly string cfgPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", ".dratanix.cfg");
        /// <summary>
        /// This holds the file's bytes, or null when there was no file, in which case Dispose
        /// deletes whatever file the tests left.
        /// </summary>
        private readonly byte[] savedCfg;
        private readonly Process ntpServer;

        public TimeServerFixture() {
            savedCfg = File.Exists(cfgPath) ? File.ReadAllBytes(cfgPath) : null;
            string ntpServerExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NtpServer.exe");
            ntpServer = Process.Start(new ProcessStartInfo("mono", "\"" + ntpServerExe + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            ntpServer.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("HERMES_TIME_SERVER", "127.0.0.1");
        }

        public void Dispose() {
            if (savedCfg != null) {
                File.WriteAllBytes(cfgPath, savedCfg);
            } else {
                File.Delete(cfgPath);
            }
            // Process.Kill throws on a process that has already exited, so the check is needed as
            // well as the case noted here.
            if (!ntpServer.HasExited) { // a stand-in already started by hand holds the port
                ntpServer.Kill();
            }
        }
    }

    public class ExamFlowTests : IClassFixture<TimeServerFixture> {

        private static string NewTempDir() {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string RunHermes(string args) {
            string hermesExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Hermes.exe");
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // block the child while the test waits. A non-zero exit code fails the test.
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + hermesExe + "\" " + args) {
                UseShellExecute = false, RedirectStandardOutput = true
            })) {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        [Fact]
        public void GenerarThenPackWritesExamFolderAndPack() {
            // The saved status is removed before the window is built, so the window is not
            // restored from an earlier run.
            PersistentExamStatus.Remove(null);
            string dir = NewTempDir();
            MainWindowCore core = new MainWindowCore();
            MainWindowView view = core.View;
            view.Show();
            view.EdIdForeignLetter.Text = "X";
            view.EdId.Text = "1234567";
            view.EdIdLetter.Text = "l";
            view.EdSurname.Text = "García";
            view.EdName.Text = "Ana";
            view.EdEmail.Text = "ana@example.org";
            view.EdExtractPath.Text = dir;

            view.BtExtract.PerformClick();

            // The surname "García" is lowercased with the non-ASCII í dropped, giving "garca".
            // Then come "_ana", "-" and the NIF in lower case. The id letter is typed as "l", yet
            // notas.txt must show "X1234567L".
            string id = "garca_ana-x1234567l";
            string examPath = Path.Combine(dir, id);
            Assert.Contains("García, Ana", File.ReadAllText(Path.Combine(examPath, "student_exam_data.txt")));
            Assert.Contains("NIF: X1234567L", File.ReadAllText(Path.Combine(examPath, "notas.txt")));
            ExamStatus saved = PersistentExamStatus.Load();
            Assert.Equal(examPath, saved.Path);
            // The package button being on the view means the window moved past extraction after
            // the click.
            Assert.Same(view, view.BtPackage.FindForm());
            Assert.Contains(saved.Start + " Examen comenzado.", view.EdStatusInfo.Text);

            view.BtPackage.PerformClick();

            string unPackDir = Path.Combine(dir, "unpacked");
            // Hermes.exe is given the pack file (id plus ".exz" in the extract folder) and a
            // target folder, and it unpacks there.
            string output = RunHermes("\"" + Path.Combine(dir, id + ".exz") + "\" \"" + unPackDir + "\"");
            Assert.Contains("Start: " + saved.Start + "\n", output);
            // "End  : " has two spaces and 7 characters, so the End time is everything after it,
            // trimmed. It must start a line of the status text followed by " ExamPack creado.".
            string end = output.Substring(output.IndexOf("End  : ") + 7).Trim();
            Assert.Contains("\n" + end + " ExamPack creado.", view.EdStatusInfo.Text);
            Assert.True(File.Exists(Path.Combine(unPackDir, id, "nif_X1234567L_exam_info.txt")));
            Assert.True(File.Exists(Path.Combine(unPackDir, id, "notas.txt")));
            view.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RestartResumesPhase2AndResetGoesBackToPhase1() {
            string dir = NewTempDir();
            // The NIF "X1234567L" is expected back in three fields: foreign letter "X", digits
            // "1234567" and letter "L".
            PersistentExamStatus.Save(new ExamStatus(dir, new StudentData("X1234567L", "García", "Ana", "ana@example.org")));

            MainWindowCore core = new MainWindowCore();
            MainWindowView view = core.View;
            view.Show();
            Assert.Same(view, view.BtPackage.FindForm());
            Assert.Equal("X", view.EdIdForeignLetter.Text);
            Assert.Equal("1234567", view.EdId.Text);
            Assert.Equal("L", view.EdIdLetter.Text);
            Assert.Equal("García", view.EdSurname.Text);
            Assert.Equal("Ana", view.EdName.Text);
            Assert.Equal("ana@example.org", view.EdEmail.Text);

            view.ResetMenuItem.PerformClick();

            Assert.Same(view, view.BtExtract.FindForm());
            Assert.Null(PersistentExamStatus.Load());
            // After reset the extract path keeps the saved exam folder, and no status is left to
            // load.
            Assert.Equal(dir, view.EdExtractPath.Text);
            view.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void NetworkTimeThrowsWithNoTimeServer() {
            Environment.SetEnvironmentVariable("HERMES_TIME_SERVER", "127.0.0.2");
            try {
                Assert.Throws<SocketException>(() => TimeServer.GetNetworkTime());
            } finally {
                Environment.SetEnvironmentVariable("HERMES_TIME_SERVER", "127.0.0.1");
            }
        }
    }
}
