// Stand-in for the outside library Extended WPF Toolkit (Xceed.Wpf.Toolkit), which no package
// registry here serves: a plain wizard that shows one WizardPage at a time with Back, Next, Finish
// and Cancel buttons (look in Themes/Generic.xaml). The wizard only raises Finish and Cancel; the
// host decides what finishing or cancelling does.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit.Core;

namespace Xceed.Wpf.Toolkit
{
    public class Wizard : ItemsControl
    {
        public static readonly RoutedCommand NextCommand = new RoutedCommand("Next", typeof(Wizard));
        public static readonly RoutedCommand BackCommand = new RoutedCommand("Back", typeof(Wizard));
        public static readonly RoutedCommand FinishCommand = new RoutedCommand("Finish", typeof(Wizard));
        public static readonly RoutedCommand CancelCommand = new RoutedCommand("Cancel", typeof(Wizard));

        public static readonly RoutedEvent CancelEvent =
            EventManager.RegisterRoutedEvent(nameof(Cancel), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));

        public static readonly RoutedEvent FinishEvent =
            EventManager.RegisterRoutedEvent(nameof(Finish), RoutingStrategy.Bubble, typeof(CancelRoutedEventHandler), typeof(Wizard));

        public static readonly RoutedEvent PageChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(PageChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));

        public static readonly DependencyProperty CurrentPageProperty =
            DependencyProperty.Register(nameof(CurrentPage), typeof(WizardPage), typeof(Wizard),
                new PropertyMetadata(null, (d, e) => ((Wizard)d).OnCurrentPageChanged((WizardPage)e.OldValue, (WizardPage)e.NewValue)));

        static Wizard()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Wizard), new FrameworkPropertyMetadata(typeof(Wizard)));
        }

        public Wizard()
        {
            CommandBindings.Add(new CommandBinding(NextCommand,
                (sender, e) => CurrentPage = GetNextPage(),
                (sender, e) => e.CanExecute = CurrentPage != null && CurrentPage.CanSelectNextPage && GetNextPage() != null));
            // Back ignores any CanSelectPreviousPage flag, which this stub's WizardPage lacks;
            // Xceed's wizard disables Back when a page turns it off.
            CommandBindings.Add(new CommandBinding(BackCommand,
                (sender, e) => CurrentPage = GetPreviousPage(),
                (sender, e) => e.CanExecute = CurrentPage != null && GetPreviousPage() != null));
            CommandBindings.Add(new CommandBinding(FinishCommand,
                (sender, e) => RaiseEvent(new CancelRoutedEventArgs(FinishEvent, this)),
                (sender, e) => e.CanExecute = CurrentPage != null && CurrentPage.CanFinish));
            // With no CanExecute, Cancel stays enabled on every page, while Xceed's wizard follows
            // the page's CanCancel.
            CommandBindings.Add(new CommandBinding(CancelCommand,
                (sender, e) => RaiseEvent(new RoutedEventArgs(CancelEvent, this))));

            // The first page is entered once the host is shown, when its DataContext is set.
            Loaded += (sender, e) =>
            {
                if (CurrentPage == null)
                {
                    CurrentPage = Items.OfType<WizardPage>().FirstOrDefault();
                }
            };
        }

        /// <summary>
        /// Raised by the Cancel button.
        /// </summary>
        public event RoutedEventHandler Cancel
        {
            add { AddHandler(CancelEvent, value); }
            remove { RemoveHandler(CancelEvent, value); }
        }

        /// <summary>
        /// Raised by the Finish button; a handler sets Cancel to refuse finishing.
        /// </summary>
        public event CancelRoutedEventHandler Finish
        {
            add { AddHandler(FinishEvent, value); }
            remove { RemoveHandler(FinishEvent, value); }
        }

        /// <summary>
        /// Raised after CurrentPage changed.
        /// </summary>
        public event RoutedEventHandler PageChanged
        {
            add { AddHandler(PageChangedEvent, value); }
            remove { RemoveHandler(PageChangedEvent, value); }
        }

        public WizardPage CurrentPage
        {
            get { return (WizardPage)GetValue(CurrentPageProperty); }
            set { SetValue(CurrentPageProperty, value); }
        }

        /// <summary>
        /// The next page is always the following item. Xceed's wizard first uses a page's NextPage
        /// property, which this stub's WizardPage does not have.
        /// </summary>
        private WizardPage GetNextPage()
        {
            var pages = Items.OfType<WizardPage>().ToList();
            int index = pages.IndexOf(CurrentPage);
            return index + 1 < pages.Count ? pages[index + 1] : null;
        }

        private WizardPage GetPreviousPage()
        {
            var pages = Items.OfType<WizardPage>().ToList();
            int index = pages.IndexOf(CurrentPage);
            return index > 0 ? pages[index - 1] : null;
        }

        private void OnCurrentPageChanged(WizardPage oldPage, WizardPage newPage)
        {
            oldPage?.RaiseEvent(new RoutedEventArgs(WizardPage.LeaveEvent, oldPage));
            newPage?.RaiseEvent(new RoutedEventArgs(WizardPage.EnterEvent, newPage));
            RaiseEvent(new RoutedEventArgs(PageChangedEvent, this));
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
