// Stand-in for the outside library Extended WPF Toolkit (Xceed.Wpf.Toolkit), which no package
// registry here serves: one page of a Wizard, with the flags that enable the wizard's buttons.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public class WizardPage : ContentControl
    {
        public static readonly RoutedEvent EnterEvent =
            EventManager.RegisterRoutedEvent(nameof(Enter), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardPage));

        public static readonly RoutedEvent LeaveEvent =
            EventManager.RegisterRoutedEvent(nameof(Leave), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardPage));

        public static readonly DependencyProperty TitleProperty = Register(nameof(Title), typeof(object), null);
        public static readonly DependencyProperty DescriptionProperty = Register(nameof(Description), typeof(string), null);
        public static readonly DependencyProperty PageTypeProperty = Register(nameof(PageType), typeof(WizardPageType), WizardPageType.Exterior);
        public static readonly DependencyProperty CanSelectNextPageProperty = Register(nameof(CanSelectNextPage), typeof(bool), true);
        public static readonly DependencyProperty CanFinishProperty = Register(nameof(CanFinish), typeof(bool), false);

        /// <summary>
        /// Raised when the wizard shows this page.
        /// </summary>
        public event RoutedEventHandler Enter
        {
            add { AddHandler(EnterEvent, value); }
            remove { RemoveHandler(EnterEvent, value); }
        }

        /// <summary>
        /// Raised when the wizard moves away from this page.
        /// </summary>
        public event RoutedEventHandler Leave
        {
            add { AddHandler(LeaveEvent, value); }
            remove { RemoveHandler(LeaveEvent, value); }
        }

        public object Title
        {
            get { return GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public WizardPageType PageType
        {
            get { return (WizardPageType)GetValue(PageTypeProperty); }
            set { SetValue(PageTypeProperty, value); }
        }

        public bool CanSelectNextPage
        {
            get { return (bool)GetValue(CanSelectNextPageProperty); }
            set { SetValue(CanSelectNextPageProperty, value); }
        }

        /// <summary>
        /// Enables the Finish button on this page; off unless set.
        /// </summary>
        public bool CanFinish
        {
            get { return (bool)GetValue(CanFinishProperty); }
            set { SetValue(CanFinishProperty, value); }
        }

        /// <summary>
        /// A change of any flag re-evaluates the wizard's buttons.
        /// </summary>
        private static DependencyProperty Register(string name, System.Type type, object defaultValue)
        {
            return DependencyProperty.Register(name, type, typeof(WizardPage),
                new PropertyMetadata(defaultValue, (d, e) => CommandManager.InvalidateRequerySuggested()));
        }
    }
}
