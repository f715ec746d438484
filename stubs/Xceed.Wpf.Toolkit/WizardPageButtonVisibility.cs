// Stand-in for the outside library Extended WPF Toolkit (Xceed.Wpf.Toolkit), which no package
// registry here serves: how a wizard page shows one of the wizard's buttons.
namespace Xceed.Wpf.Toolkit
{
    public enum WizardPageButtonVisibility
    {
        /// <summary>
        /// As the wizard shows it: visible.
        /// </summary>
        Inherit,
        Collapsed,
        Hidden,
        Visible
    }

    public enum WizardPageType
    {
        Exterior,
        Interior,
        Blank
    }
}
