using System.Windows.Controls;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// The dialog host of the trigger editor: the same window as DialogWindow.
    /// </summary>
    public class DialogWindow2 : DialogWindow
    {
        public DialogWindow2(UserControl content, string title) : base(content, title)
        {
        }
    }
}
