// Stand-in for the outside library Extended WPF Toolkit (Xceed.Wpf.Toolkit), which no package
// registry here serves: how a wizard page shows one of the wizard's buttons.
namespace Xceed.Wpf.Toolkit
{
    public enum WizardPageButtonVisibility
    {
        Collapsed,
        Visible
    }

    public enum WizardPageType
    {
        Exterior,
        Interior
    }
}
