using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using static ObdeNix.CrossSync.Models.TriggerModel;

namespace ObdeNix.CrossSync.Views.Query
{
    /// <summary>
    /// Interaction logic for TriggerInfoUserControl.xaml
    /// </summary>
    public partial class TriggerInfoUserControl : UserControl
    {
        private TriggerInfoModel _model;
        private string _vsCodeFile;
        private DateTime _vsCodeFileTime;
        private bool _isWindowHooked = false;

        /// <summary>
        /// The window that shows this control; Save and Cancel close it.
        /// </summary>
        public DialogWindow2 Dialog;

        /// <summary>
        /// Stays null unless Save is clicked; then it holds the edited trigger.
        /// </summary>
        public TriggerInfoModel TriggerInfo { get; private set; }

        public TriggerInfoUserControl()
        {
            InitializeComponent();
            Initialize(new TriggerInfoModel(true));
        }

        /// <summary>
        /// The trigger is edited in a copy with live commands. A copy made for "Copy Trigger" keeps
        /// its own new Id; an edited one takes the trigger's Id.
        /// </summary>
        public TriggerInfoUserControl(TriggerInfoModel trigger, bool isCopy)
        {
            InitializeComponent();
            var model = new TriggerInfoModel(true);
            model.CopyFrom(trigger);
            if (!isCopy)
            {
                model.Id = trigger.Id;
            }
            Initialize(model);
        }

        /// <summary>
        /// The run-time list holds the names the model gives each time value, 1 to 8.
        /// </summary>
        private void Initialize(TriggerInfoModel model)
        {
            _model = model;
            var times = new List<KeyValuePair<byte, string>>();
            for (byte time = 1; time <= 8; time++)
            {
                times.Add(new KeyValuePair<byte, string>(time, new TriggerInfoModel(false) { TriggerTime = time }.TriggerTimeName));
            }
            this.triggerTimeComboBox.ItemsSource = times;
            this.DataContext = model;
            this.Loaded += TriggerInfoUserControl_Loaded;
        }

        /// <summary>
        /// Each time the window comes back to the front, a script edited in VS Code is read back.
        /// </summary>
        private void TriggerInfoUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null && !_isWindowHooked)
            {
                _isWindowHooked = true;
                window.Activated += (s, ee) => ReloadVSCodeFile();
            }
        }

        /// <summary>
        /// Writes the script to a temporary .cs file and opens it with VS Code ("code" on the path).
        /// </summary>
        private void OpenInVSCodeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _vsCodeFile = Path.Combine(Path.GetTempPath(), "trigger_" + _model.Id.ToString("N") + ".cs");
                File.WriteAllText(_vsCodeFile, _model.TriggerCSharpScript.Content ?? "");
                _vsCodeFileTime = File.GetLastWriteTimeUtc(_vsCodeFile);
                Process.Start(new ProcessStartInfo("cmd.exe", "/c code \"" + _vsCodeFile + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void ReloadVSCodeFile()
        {
            if (_vsCodeFile == null || !File.Exists(_vsCodeFile) || _model.TriggerCSharpScript == null)
            {
                return;
            }
            var time = File.GetLastWriteTimeUtc(_vsCodeFile);
            if (time == _vsCodeFileTime)
            {
                return;
            }
            _vsCodeFileTime = time;
            _model.TriggerCSharpScript.Content = File.ReadAllText(_vsCodeFile);
            this.scriptTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Deletes the temporary file made by "Open in VS Code", if any.
        /// </summary>
        public void RemoveOpenInVSCodeFile()
        {
            try
            {
                if (_vsCodeFile != null && File.Exists(_vsCodeFile))
                {
                    File.Delete(_vsCodeFile);
                }
            }
            catch
            {
            }
            _vsCodeFile = null;
        }

        private void RemoveAttachmentButton_Click(object sender, RoutedEventArgs e)
        {
            var attachment = (sender as Button)?.Tag as AttachmentFile;
            if (attachment != null)
            {
                _model.TriggerSendMail.RemoveAttachment(attachment);
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            ReloadVSCodeFile();
            this.TriggerInfo = _model;
            CloseDialog();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.TriggerInfo = null;
            CloseDialog();
        }

        private void CloseDialog()
        {
            (Dialog ?? Window.GetWindow(this))?.Close();
        }
    }
}
