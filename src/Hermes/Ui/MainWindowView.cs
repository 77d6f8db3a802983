/*
 * Builds the window's controls and switches between two prebuilt panels. Phase one holds a NIF
 * split across three boxes, plus surname, name, e-mail and an extract folder; phase two holds a
 * read-only status log and the pack controls. Each field's Validating handler keeps focus in the
 * box while its value fails the matching IsValid check. The public IsValid methods let the
 * controller apply the same rules before extracting. The controls are exposed as properties so the
 * controller can wire every event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Reflection;
using Dratanix;


namespace Hermes.Ui {
    public class MainWindowView : Form {
        public TextBox EdName { get; private set; }
        public TextBox EdSurname { get; private set; }
        public TextBox EdIdForeignLetter { get; private set; }
        public TextBox EdId { get; private set; }
        public TextBox EdIdLetter { get; private set; }
        public TextBox EdEmail { get; private set; }
        public TextBox EdExtractPath { get; private set; }
        public TextBox EdPackPath { get; private set; }
        public Button BtExtractPath { get; private set; }
        public Button BtPackPath { get; private set; }
        public Button BtExtract { get; private set; }
        public Button BtPackage { get; private set; }
        public TextBox EdStatusInfo { get; private set; }
        private StatusBar Status { get; set; }
        public MenuItem ResetMenuItem { get; private set; }
        public MenuItem CloseMenuItem { get; private set; }
        /// <summary>
        /// Stays null if the icon resource cannot be loaded; the window then keeps the default
        /// icon.
        /// </summary>
        private Bitmap bmpAppIcon = null;
        private Panel pnlPhase1;
        private Panel pnlPhase2;

        public MainWindowView() {
            // The builders must run before ChangeToPhase1, which adds their panels, and Status
            // must also exist by then.
            BuildMenu();
            BuildPhase1();
            BuildPhase2();
            Text = "Hermes (" + AppInfo.Name + " v" + AppInfo.Version + ")";
            MinimumSize = new Size(400, 350);
            Status = new StatusBar();
            LoadIcon();
            if (bmpAppIcon != null) {
                Icon = Icon.FromHandle(bmpAppIcon.GetHicon());
            }
            ChangeToPhase1();
        }

        private void BuildMenu() {
            var mainMenu = new MainMenu();
            var fileMenu = new MenuItem("&Archivo");
            ResetMenuItem = new MenuItem("&Reset");
            CloseMenuItem = new MenuItem("&Salir");

            fileMenu.MenuItems.Add(ResetMenuItem);
            fileMenu.MenuItems.Add(CloseMenuItem);
            mainMenu.MenuItems.Add(fileMenu);
            Menu = mainMenu;
        }

        private void BuildPhase1() {
            // Each builder creates and assigns its public controls as a side effect.
            // BuildControlButtons reads EdExtractPath.Height, so BuildPathPanel must run before
            // it.
            pnlPhase1 = new TableLayoutPanel() { Dock = DockStyle.Fill };
            pnlPhase1.Controls.Add(BuildIdPanel());
            pnlPhase1.Controls.Add(BuildSurnamePanel());
            pnlPhase1.Controls.Add(BuildNamePanel());
            pnlPhase1.Controls.Add(BuildEmailPanel());
            pnlPhase1.Controls.Add(BuildPathPanel());
            pnlPhase1.Controls.Add(BuildControlButtons());
        }

        private void BuildPhase2() {
            pnlPhase2 = new Panel() { Dock = DockStyle.Fill };
            pnlPhase2.Controls.Add(BuildStatusViewer());
            pnlPhase2.Controls.Add(BuildPackageControls());
        }

        private Panel BuildPackageControls() {
            Panel pnlControl = new Panel() { Dock = DockStyle.Bottom };
            Panel pnlButtons = new Panel() { Dock = DockStyle.Fill };
            BtPackage = new Button() { Text = "Pack", Dock = DockStyle.Right };
            // MaxLength only limits typing, and the box is read-only, so paths set by the
            // controller can be longer than 60 characters.
            EdPackPath = new TextBox() { ReadOnly = true, MaxLength = 60, Dock = DockStyle.Fill };
            BtPackPath = new Button() { Text = "...", Dock = DockStyle.Right };

            // Caps the bottom strip at one text box height.
            pnlControl.MaximumSize = new Size(Int32.MaxValue, EdPackPath.Height);
            pnlButtons.Controls.Add(EdPackPath);
            pnlButtons.Controls.Add(BtPackPath);
            pnlControl.Controls.Add(pnlButtons);
            pnlControl.Controls.Add(BtPackage);

            return pnlControl;
        }

        private Panel BuildStatusViewer() {
            Panel pnlViewer = new Panel() { Dock = DockStyle.Fill };
            EdStatusInfo = new TextBox() {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                Font = new Font(FontFamily.GenericMonospace, this.Font.Size)
            };

            pnlViewer.Controls.Add(EdStatusInfo);

            return pnlViewer;
        }

        #region #### BuildFieldGroup ####

        private Panel BuildIdPanel() {
            // This starting width is replaced by the measured width of W. Both letter boxes are
            // set to twice that width, for example 22 pixels when W measures 11 pixels.
            int maxWidth = 20;
            ToolTip tipmsg = new ToolTip() { ShowAlways = true };
            Panel pnlContainer = new Panel() { Dock = DockStyle.Top };
            Panel pnlInner = new Panel() { Dock = DockStyle.Fill };
            Label lbNif = new Label() { 
                Text = "NIF", 
                Dock = DockStyle.Left,
            };

            EdIdForeignLetter = new TextBox() { 
                Dock = DockStyle.Left,
                MaxLength = 1,
                TabIndex = 0,
                TextAlign = HorizontalAlignment.Right
            };
            tipmsg.SetToolTip(EdIdForeignLetter, "NIF (opcional, letra extranjeros)");
            // Validating is cancelled while the box is invalid, which keeps focus there.
            EdIdForeignLetter.Validating += (obj, evt) => ValidateForeignLetter(evt);
            using (Graphics g = EdIdForeignLetter.CreateGraphics()) {
                maxWidth = (int)g.MeasureString("W", EdIdForeignLetter.Font).Width;
            }
            EdIdForeignLetter.Width = maxWidth * 2;

            // MaxLength 9 limits a typed id to at most 999999999, which fits in an int, so parsing
            // a typed value cannot overflow.
            EdId = new TextBox() { Dock = DockStyle.Fill, MaxLength = 9, TabIndex=1, TextAlign = HorizontalAlignment.Right};
            tipmsg.SetToolTip(EdId, "NIF (obligatorio, parte numérica)");
            EdId.Validating += (o, evt) => ValidateIdBox(evt);

            EdIdLetter = new TextBox() { Dock = DockStyle.Right, MaxLength = 1, TabIndex = 2, TextAlign = HorizontalAlignment.Right };
            tipmsg.SetToolTip(EdIdLetter, "NIF (obligatorio, letra)");
            EdIdLetter.Width = maxWidth * 2;
            EdIdLetter.Validating += (o, evt) => ValidateIdLetterBox(evt);

            // EdId is docked Fill and added first, so it is laid out last and takes the width left
            // between the Left and Right letter boxes.
            pnlInner.Controls.Add(EdId);
            pnlInner.Controls.Add(EdIdForeignLetter);
            pnlInner.Controls.Add(EdIdLetter);
            pnlContainer.Controls.Add(pnlInner);
            pnlContainer.Controls.Add(lbNif);
            // The panel height is capped at two text box heights; the other field panels use the
            // same cap.
            pnlContainer.MaximumSize = new Size(Int32.MaxValue, EdId.Height * 2);

            return pnlContainer;
        }

        private Panel BuildSurnamePanel() {
            ToolTip tipmsg = new ToolTip();
            tipmsg.ShowAlways = true;
            Panel pnlSurname = new Panel() { Dock = DockStyle.Top };
            Label lbSurname = new Label() { Text = "Apellidos", Dock = DockStyle.Left };
            EdSurname = new TextBox() { Dock = DockStyle.Fill };
            tipmsg.SetToolTip(EdSurname, "Apellidos (obligatorio)");
            EdSurname.Validating += (o, evt) => ValidateTextBox((TextBoxBase)o, evt);

            pnlSurname.Controls.Add(EdSurname);
            pnlSurname.Controls.Add(lbSurname);
            pnlSurname.MaximumSize = new Size(Int32.MaxValue, EdSurname.Height * 2);
            
            return pnlSurname;
        }

        private Panel BuildNamePanel() {
            ToolTip tipmsg = new ToolTip() { ShowAlways = true };
            Panel pnlName = new Panel() { Dock = DockStyle.Top };
            Label lbName = new Label() { Text = "Nombre", Dock = DockStyle.Left };
            EdName = new TextBox() { Dock = DockStyle.Fill };
            EdName.Validating += (o, evt) => ValidateTextBox((TextBoxBase)o, evt);
            tipmsg.SetToolTip(EdName, "Nombre (obligatorio)");

            pnlName.Controls.Add(EdName);
            pnlName.Controls.Add(lbName);
            pnlName.MaximumSize = new Size(Int32.MaxValue, EdName.Height * 2);

            return pnlName;
        }

        private Panel BuildEmailPanel() {
            ToolTip tipmsg = new ToolTip() { ShowAlways = true };
            Panel pnlEmail = new Panel() { Dock = DockStyle.Top };
            Label lbEmail = new Label() { Text = "e.mail", Dock = DockStyle.Left };
            EdEmail = new TextBox() { Dock = DockStyle.Fill};
            EdEmail.Validating += (o, evt) => ValidateTextBox((TextBoxBase)o, evt);
            tipmsg.SetToolTip(EdEmail, "E.mail (obligatorio)");

            pnlEmail.Controls.Add(EdEmail);
            pnlEmail.Controls.Add(lbEmail);
            pnlEmail.MaximumSize = new Size(Int32.MaxValue, EdEmail.Height * 2);
            
            return pnlEmail;
        }

        private Panel BuildPathPanel() {
            ToolTip tipmsg = new ToolTip();
            tipmsg.ShowAlways = true;
            Panel pnlPath = new Panel() { Dock = DockStyle.Top };
            Panel pnlInner = new Panel() { Dock = DockStyle.Fill };
            BtExtractPath =  new Button() {
                Text = "...",
                Dock = DockStyle.Right
            };
            Label lbPath = new Label() { Text = "Generar en", Dock = DockStyle.Left };
            
            // Read-only, so the folder changes only through the ... button or the controller.
            EdExtractPath = new TextBox() { ReadOnly = true, Dock = DockStyle.Fill };
            tipmsg.SetToolTip(EdExtractPath, "Directorio en el que generar el examen");

            pnlInner.Controls.Add(EdExtractPath);
            pnlInner.Controls.Add(BtExtractPath);
            pnlPath.Controls.Add(pnlInner);
            pnlPath.Controls.Add(lbPath);
            pnlPath.MaximumSize = new Size(Int32.MaxValue, EdExtractPath.Height * 2);
            BtExtractPath.MaximumSize = new Size(Int32.MaxValue, EdExtractPath.Height);

            return pnlPath;
        }

        private Panel BuildControlButtons() {
            Panel pnlExtract = new Panel() { Dock = DockStyle.Top };
            BtExtract = new Button() { Text = "Generar", Dock = DockStyle.Right };

            pnlExtract.Controls.Add(BtExtract);
            // Uses EdExtractPath, so the path panel must already be built.
            pnlExtract.MaximumSize = new Size(Int32.MaxValue, EdExtractPath.Height * 2);
            BtExtract.MaximumSize = new Size(Int32.MaxValue, EdExtractPath.Height);

            return pnlExtract;
        }

        private void ValidateForeignLetter(CancelEventArgs evt) {
            string idFrgLetter = EdIdForeignLetter.Text;
            if (!IsValidForeignLetter(idFrgLetter)) {
                evt.Cancel = true;
                // Selects the whole entry so the next keystrokes replace it; the other validators
                // do the same.
                EdIdForeignLetter.Select(0, idFrgLetter.Length);
            }
        }

        private void ValidateIdLetterBox(CancelEventArgs evt) {
            string idLetter = EdIdLetter.Text;
            if (!IsValidIdLetter(idLetter)) {
                evt.Cancel = true;
                EdIdLetter.Select(0, idLetter.Length);
            }
        }

        private void ValidateIdBox(CancelEventArgs evt) {
            string strId = EdId.Text;
            if (!IsValidId(strId)) {
                evt.Cancel = true;
                EdId.Select(0, strId.Length);
            }
        }

        private void ValidateTextBox(TextBoxBase sender, CancelEventArgs evt) {
            string strText = sender.Text;
            if (!IsValidText(strText)) {
                evt.Cancel = true;
                sender.Select(0, strText.Length);
            }
        }

        /// <summary>
        /// Sets Cancel if any field fails; these are the same checks OnExtract runs.
        /// </summary>
        private void ValidateAll(CancelEventArgs evt) {
            if (!IsValidForeignLetter(EdIdForeignLetter.Text) ||
                !IsValidId(EdId.Text) || 
                !IsValidIdLetter(EdIdLetter.Text) ||
                !IsValidText(EdSurname.Text) ||
                !IsValidText(EdName.Text) ||
                !IsValidText(EdEmail.Text)) {
                
                evt.Cancel = true;
            }
        }

        public bool IsValidText(string value) {
            // Null, empty and whitespace-only values fail; anything else passes.
            return !(string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// int.TryParse with default styles: 00123 and +5 pass, and surrounding spaces are allowed.
        /// -5, 12a and empty fail, and values beyond the int range fail the parse.
        /// </summary>
        public bool IsValidId(string strId) {
            bool result = false;
            int tmpInt;
            if (int.TryParse(strId, out tmpInt)) {
                result = tmpInt >= 0;
            }
            return result;
        }

        public bool IsValidForeignLetter(string letter) {
            // Empty or null passes because the letter is optional. Otherwise only the first char
            // is checked: X passes and 5 fails. char.IsLetter accepts any Unicode letter, such as
            // Ñ.
            return string.IsNullOrEmpty(letter) || char.IsLetter(letter[0]);
        }

        public bool IsValidIdLetter(string letter) {
            // Requires exactly one char that is a letter: L passes, while empty, 5 and LL fail.
            return letter.Length == 1 && char.IsLetter(letter[0]);
        }

        #endregion


        #region #### Load & Save ####

        private void LoadIcon() {
            // Any failure leaves bmpAppIcon null, and the constructor then keeps the default icon.
            try {
                bmpAppIcon = new Bitmap(
                            Assembly.GetEntryAssembly()
                            .GetManifestResourceStream("Hermes.res.app_icon.png"));
            } catch (Exception) { }
        }

        #endregion


        public void ChangeToPhase1() {
            Status.Text = "FASE 1: Generar examen...";
            // Clear only detaches the panels without disposing them, so their fields keep their
            // values for the next switch.
            this.Controls.Clear();
            this.Controls.Add(Status);
            this.Controls.Add(pnlPhase1);
        }

        public void ChangeToPhase2() {
            Status.Text = "FASE 2: Empaquetar examen...";
            this.Controls.Clear();
            this.Controls.Add(pnlPhase2);
            this.Controls.Add(Status); // Add Status the last to dock at top first.
        }
    }
}
