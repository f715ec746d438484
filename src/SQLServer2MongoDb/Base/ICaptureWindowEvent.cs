using System.Windows.Input;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Content that handles the key presses of the window holding it.
    /// </summary>
    public interface ICaptureWindowEvent
    {
        void OnKeyDown(Key key, bool isPressCtrl);
    }
}
