/*
 * Drives the main window through two phases. In phase one the student's details and a target
 * folder are entered; extracting records a start time from a network clock, persists the session
 * and writes the exam files. In phase two the session is packed with an end time. examStatus is
 * the shared session state: it is rebuilt from the form fields whenever phase one is entered, and
 * at start-up a persisted session, if one is found, goes straight to phase two.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Hermes.Core;
using Dratanix;


namespace Hermes.Ui {
    // *** MainWindowCore ***

    public class MainWindowCore {

        public MainWindowView View { get; private set; }
        /// <summary>
        /// ViewToStatus replaces this object rather than editing it; the other handlers read
        /// whichever instance is current.
        /// </summary>
        private ExamStatus examStatus;
        /// <summary>
        /// Target folder for the pack. It comes from the exam folder's parent on entering phase
        /// two, or from the folder dialog.
        /// </summary>
        private string packPath;

        public MainWindowCore() {
            View = new MainWindowView();
            View.CloseMenuItem.Click += (o, evt) => OnClose();
            View.ResetMenuItem.Click += (o, evt) => OnReset();
            View.EdExtractPath.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            View.BtExtractPath.Click += (obj, evt) => OnChooseExtractPath();
            View.BtExtract.Click += (obj, evt) => OnExtract();
            View.BtPackage.Click += (obj, evt) => OnPackage();
            View.BtPackPath.Click += (obj, evt) => OnChoosePackPath();

            examStatus = PersistentExamStatus.Load();
            if (examStatus != null) {
                StatusToView();
                ChangeToPhase2();
            } else {
                ChangeToPhase1();
            }
        }

        private void OnClose() {
            Application.Exit();
        }

        /// <summary>
        /// ChangeToPhase1 rebuilds examStatus from the fields. The rebuilt status gets the same
        /// Path, because the id is either appended or already present, and that Path is the one
        /// removed and whose parent becomes the new extract folder.
        /// </summary>
        private void OnReset() {
            ChangeToPhase1();
            PersistentExamStatus.Remove(examStatus);
            View.EdExtractPath.Text = Directory.GetParent(examStatus.Path).FullName;
        }

        private void OnChooseExtractPath() {
            FolderBrowserDialog fdialog = new FolderBrowserDialog();
            fdialog.SelectedPath = View.EdExtractPath.Text;
            if (fdialog.ShowDialog() == DialogResult.OK) {
                View.EdExtractPath.Text = fdialog.SelectedPath;
            }
        }

        private void OnExtract() {
            // These are the same checks the view applies per field: the foreign letter may be
            // empty, and every other field is required.
            if (!View.IsValidForeignLetter(View.EdIdForeignLetter.Text) ||
                !View.IsValidId(View.EdId.Text) || 
                !View.IsValidIdLetter(View.EdIdLetter.Text) || 
                !View.IsValidText(View.EdSurname.Text) ||
                !View.IsValidText(View.EdName.Text) ||
                !View.IsValidText(View.EdEmail.Text)) {
                ShowMsg("Por favor, complete todos los campos.");
                return;
            }

            try {
                // Order matters. The status is rebuilt from the fields before the start time is
                // set, phase two shows that start time, and the session is persisted before the
                // files are written. Any exception in these steps is reported with the server-time
                // message.
                ViewToStatus();
                examStatus.Start = TimeServer.GetNetworkTime();
                ChangeToPhase2();
                PersistentExamStatus.Save(examStatus);
                Extractor.Get().SaveAllLoadTo(examStatus);
            } catch (Exception e) {
                ShowMsg("ERROR obteniendo hora del servidor: " + e.Message);
            }
        }

        private void ChangeToPhase1() {
            View.ChangeToPhase1();
            ViewToStatus();
        }

        private void ChangeToPhase2() {
            View.ChangeToPhase2();
            View.EdStatusInfo.Text = examStatus.ToString() + "\n";
            View.EdStatusInfo.Text += string.Format("{0} Examen comenzado.", examStatus.Start);
            View.EdStatusInfo.SelectionStart = View.EdStatusInfo.Text.Length;
            View.EdStatusInfo.SelectionLength = 0;

            // The pack folder defaults to the folder that contains the exam folder, for example
            // C:\Exams for C:\Exams\12345678Z.
            View.EdPackPath.Text = packPath = Directory.GetParent(examStatus.Path).FullName;
        }

        private void StatusToView() {
            if (examStatus != null) {
                // Splits the stored NIF back into the three fields. For X1234567L the first char
                // is a letter, so pos_id is 1, the number is Substring(1, 7) = 1234567 and the
                // last field is L. For 12345678Z the first field is empty and the number is
                // 12345678. The value named foreignLetter is the last character and fills
                // EdIdLetter.
                string nif = examStatus.StudentData.Nif;
                string foreignLetter = nif[nif.Length - 1].ToString();
                string idLetter = nif[0].ToString();
                int pos_id = 0;
                if (Char.IsLetter(idLetter[0])) {
                    pos_id += 1;
                } else {
                    idLetter = string.Empty;
                }

                // The full exam folder goes into the path field; rebuilding a status from it keeps
                // the same Path, since the folder already ends with the id.
                View.EdExtractPath.Text = examStatus.Path;
                View.EdIdForeignLetter.Text = idLetter;
                View.EdId.Text = nif.Substring(pos_id, nif.Length - 1 - pos_id);
                View.EdIdLetter.Text = foreignLetter;
                View.EdSurname.Text = examStatus.StudentData.Surname;
                View.EdName.Text = examStatus.StudentData.Name;
                View.EdEmail.Text = examStatus.StudentData.Email;
            }
        }

        public void ViewToStatus() {
            // The NIF is the three fields joined; for example X + 1234567 + L gives X1234567L.
            string nif = View.EdIdForeignLetter.Text + View.EdId.Text + View.EdIdLetter.Text;
            StudentData studentData = new StudentData(
                nif,
                View.EdSurname.Text, 
                View.EdName.Text,
                View.EdEmail.Text);
            this.examStatus = new ExamStatus(View.EdExtractPath.Text, studentData);
        }

        private void OnPackage() {
            try {
                PackUtil packutil = new PackUtil(examStatus, packPath);
                // End is taken from the network clock before the pack is created. A failure here
                // or in Create is appended to the status box instead of being shown in a dialog.
                examStatus.End = TimeServer.GetNetworkTime();
                packutil.Create();
                View.EdStatusInfo.Text += string.Format("\n{0} ExamPack creado.", examStatus.End);
            } catch (Exception ex) {
                View.EdStatusInfo.Text += "\nERROR: " + ex.Message;
            }
        }

        private void OnChoosePackPath() {
            FolderBrowserDialog fdialog = new FolderBrowserDialog();
            fdialog.SelectedPath = View.EdPackPath.Text;
            if (fdialog.ShowDialog() == DialogResult.OK) {
                // The chosen folder is stored in both the box and packPath, which is what
                // OnPackage uses.
                View.EdPackPath.Text = packPath = fdialog.SelectedPath;
            }
        }

        private void ShowMsg(string msg) {
            MessageBox.Show(msg, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }
}
