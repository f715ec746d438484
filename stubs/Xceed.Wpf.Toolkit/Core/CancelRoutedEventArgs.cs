// Stand-in for the outside library Extended WPF Toolkit (Xceed.Wpf.Toolkit), which no package
// registry here serves: arguments of a routed event that a handler may cancel.
using System;
using System.Windows;

namespace Xceed.Wpf.Toolkit.Core
{
    public delegate void CancelRoutedEventHandler(object sender, CancelRoutedEventArgs e);

    public class CancelRoutedEventArgs : RoutedEventArgs
    {
        public CancelRoutedEventArgs(RoutedEvent routedEvent, object source)
            : base(routedEvent, source)
        {
        }

        /// <summary>
        /// Set by a handler to stop what the event announces.
        /// </summary>
        public bool Cancel { get; set; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((CancelRoutedEventHandler)genericHandler)(genericTarget, this);
        }
    }
}
