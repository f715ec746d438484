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
        public static readonly DependencyProperty CanSelectPreviousPageProperty = Register(nameof(CanSelectPreviousPage), typeof(bool), true);
        public static readonly DependencyProperty CanFinishProperty = Register(nameof(CanFinish), typeof(bool), false);
        public static readonly DependencyProperty CanCancelProperty = Register(nameof(CanCancel), typeof(bool), true);
        public static readonly DependencyProperty NextPageProperty = Register(nameof(NextPage), typeof(WizardPage), null);
        public static readonly DependencyProperty PreviousPageProperty = Register(nameof(PreviousPage), typeof(WizardPage), null);
        public static readonly DependencyProperty NextButtonVisibilityProperty = Register(nameof(NextButtonVisibility), typeof(WizardPageButtonVisibility), WizardPageButtonVisibility.Inherit);
        public static readonly DependencyProperty BackButtonVisibilityProperty = Register(nameof(BackButtonVisibility), typeof(WizardPageButtonVisibility), WizardPageButtonVisibility.Inherit);
        public static readonly DependencyProperty FinishButtonVisibilityProperty = Register(nameof(FinishButtonVisibility), typeof(WizardPageButtonVisibility), WizardPageButtonVisibility.Inherit);
        public static readonly DependencyProperty CancelButtonVisibilityProperty = Register(nameof(CancelButtonVisibility), typeof(WizardPageButtonVisibility), WizardPageButtonVisibility.Inherit);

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

        public bool CanSelectPreviousPage
        {
            get { return (bool)GetValue(CanSelectPreviousPageProperty); }
            set { SetValue(CanSelectPreviousPageProperty, value); }
        }

        /// <summary>
        /// Enables the Finish button on this page; off unless set.
        /// </summary>
        public bool CanFinish
        {
            get { return (bool)GetValue(CanFinishProperty); }
            set { SetValue(CanFinishProperty, value); }
        }

        public bool CanCancel
        {
            get { return (bool)GetValue(CanCancelProperty); }
            set { SetValue(CanCancelProperty, value); }
        }

        /// <summary>
        /// The page Next goes to; the following page when not set.
        /// </summary>
        public WizardPage NextPage
        {
            get { return (WizardPage)GetValue(NextPageProperty); }
            set { SetValue(NextPageProperty, value); }
        }

        /// <summary>
        /// The page Back goes to; the preceding page when not set.
        /// </summary>
        public WizardPage PreviousPage
        {
            get { return (WizardPage)GetValue(PreviousPageProperty); }
            set { SetValue(PreviousPageProperty, value); }
        }

        public WizardPageButtonVisibility NextButtonVisibility
        {
            get { return (WizardPageButtonVisibility)GetValue(NextButtonVisibilityProperty); }
            set { SetValue(NextButtonVisibilityProperty, value); }
        }

        public WizardPageButtonVisibility BackButtonVisibility
        {
            get { return (WizardPageButtonVisibility)GetValue(BackButtonVisibilityProperty); }
            set { SetValue(BackButtonVisibilityProperty, value); }
        }

        public WizardPageButtonVisibility FinishButtonVisibility
        {
            get { return (WizardPageButtonVisibility)GetValue(FinishButtonVisibilityProperty); }
            set { SetValue(FinishButtonVisibilityProperty, value); }
        }

        public WizardPageButtonVisibility CancelButtonVisibility
        {
            get { return (WizardPageButtonVisibility)GetValue(CancelButtonVisibilityProperty); }
            set { SetValue(CancelButtonVisibilityProperty, value); }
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
