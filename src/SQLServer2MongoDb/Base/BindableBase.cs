using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Base of every bindable model and view model: raises PropertyChanged for the named property,
    /// or for the calling property when no name is given.
    /// </summary>
    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
