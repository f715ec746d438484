using System;
using System.Windows.Input;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Command that runs an action; it can always execute.
    /// </summary>
    public class MyICommand : ICommand
    {
        private readonly Action _execute;

        public MyICommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    /// <summary>
    /// Command that runs an action with the command parameter, cast to T.
    /// </summary>
    public class MyICommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public MyICommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
