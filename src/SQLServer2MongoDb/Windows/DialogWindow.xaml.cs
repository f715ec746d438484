using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Styles;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for DialogWindow.xaml
    /// </summary>
    public partial class DialogWindow : Window
    {
        private IDialogContent _dialogContent;
        private bool _isClosingByContent = false;

        /// <summary>
        /// The hosted control, as it was passed in.
        /// </summary>
        public object DialogContent { get; set; }

        /// <summary>
        /// True once the content has called its OnYesClick.
        /// </summary>
        public bool IsOkClicked { get; set; }

        /// <summary>
        /// The content's own buttons close the window: its DataContext, or the control itself, is
        /// asked for IDialogContent each time the DataContext changes, because most controls set it
        /// on Loaded. Without an owner the main window owns the dialog.
        /// </summary>
        public DialogWindow(UserControl content, string title, Window owner = null)
        {
            InitializeComponent();

            this.Title = title;
            this.DialogContent = content;
            this.contentHost.Content = content;

            var windowOwner = owner ?? Global.MainWindow;
            if (windowOwner != null && windowOwner != this && windowOwner.IsLoaded)
            {
                this.Owner = windowOwner;
            }
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            content.DataContextChanged += (s, e) => AttachContent(content);
            AttachContent(content);
        }

        private void AttachContent(UserControl content)
        {
            _dialogContent = content.DataContext as IDialogContent ?? content as IDialogContent;
            if (_dialogContent == null)
            {
                return;
            }
            _dialogContent.OnYesClick = () =>
            {
                IsOkClicked = true;
                CloseByContent();
            };
            _dialogContent.OnCloseClick = CloseByContent;
        }

        private void CloseByContent()
        {
            _isClosingByContent = true;
            this.Close();
        }

        /// <summary>
        /// Opens modally at the standard dialog size and returns whether OK was clicked.
        /// </summary>
        public bool ShowCustomDialog()
        {
            return ShowCustomDialog((int)SizeManager.Instance.Dialog.Width, (int)SizeManager.Instance.Dialog.Height);
        }

        public bool ShowCustomDialog(int width, int height)
        {
            SetSize(width, height);
            this.ShowDialog();
            return IsOkClicked;
        }

        /// <summary>
        /// The size is given as parts of the work area, e.g. 0.8f is 80% of the screen.
        /// </summary>
        public bool ShowCustomDialog(float width, float height)
        {
            return ShowCustomDialog((int)(SystemParameters.WorkArea.Width * width), (int)(SystemParameters.WorkArea.Height * height));
        }

        /// <summary>
        /// Opens without blocking, at the standard dialog size.
        /// </summary>
        public void ShowCustom()
        {
            ShowCustom((int)SizeManager.Instance.Dialog.Width, (int)SizeManager.Instance.Dialog.Height);
        }

        public void ShowCustom(int width, int height)
        {
            SetSize(width, height);
            this.Show();
        }

        /// <summary>
        /// A size larger than the work area is cut down to it.
        /// </summary>
        private void SetSize(int width, int height)
        {
            this.Width = System.Math.Min(width, SystemParameters.WorkArea.Width);
            this.Height = System.Math.Min(height, SystemParameters.WorkArea.Height);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var capture = (this.DialogContent as FrameworkElement)?.DataContext as ICaptureWindowEvent ?? this.DialogContent as ICaptureWindowEvent;
            capture?.OnKeyDown(e.Key, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
        }

        /// <summary>
        /// Closing from the title bar asks first when the content wants it; closing through the
        /// content's own buttons does not.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_isClosingByContent || _dialogContent == null || !_dialogContent.ConfirmWhenClose)
            {
                return;
            }
            if (MessageBox.Show(this, "Are you sure you want to close?", "Message", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
            }
        }
    }
}
