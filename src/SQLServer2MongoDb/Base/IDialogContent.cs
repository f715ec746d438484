using System;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Content shown in a DialogWindow: the window sets the two actions to close itself, and asks
    /// before closing when ConfirmWhenClose is true.
    /// </summary>
    public interface IDialogContent
    {
        bool ConfirmWhenClose { get; }

        Action OnCloseClick { get; set; }

        Action OnYesClick { get; set; }
    }
}
