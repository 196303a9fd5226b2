// Stand-in for the host's MVC view base (Brarovo.Front.Common.Ui). WPF is not rebuilt: this exists
// so the plug-in's XAML compiles; nothing here creates views.
using System.Windows;
using System.Windows.Controls;
using Brarovo.Front.Controllers.Core;

namespace Brarovo.Front.Common.Ui.MvcFramework
{
    /// <summary>
    /// Base of the views. The click handlers the plug-in's XAML names live here and raise the
    /// matching <see cref="Events"/>, which the plug-in's controllers handle. In the build that runs
    /// under Mono (HostRuntime.targets) it derives from no WPF class, so that the plug-in's screen
    /// and popup states, whose Enter returns a View, can be loaded there.
    /// </summary>
    public class View
#if !HOST_RUNTIME
        : UserControl
#endif
    {
#if HOST_RUNTIME
        public object DataContext { get; set; }

#endif
        protected static ViewManager ViewManager
        {
            get { return ViewManager.Instance; }
        }

        protected void OnActivatePhoneAndCardByCode(object sender, RoutedEventArgs e)
        {
            Events.OnActivatePhoneAndCardByCode(sender, e);
        }

        protected void OnRegisterPhoneAndCardPair(object sender, RoutedEventArgs e)
        {
            Events.OnRegisterPhoneAndCardPair(sender, e);
        }

        protected void OnJalneLioCardViewOk(object sender, RoutedEventArgs e)
        {
            Events.OnJalneLioCardViewOk(sender, e);
        }

        protected void OnReplenishJalneLioCard(object sender, RoutedEventArgs e)
        {
            Events.OnReplenishJalneLioCard(sender, e);
        }

        protected void OnWalletItemChoose(object sender, RoutedEventArgs e)
        {
            Events.OnWalletItemChoose(sender, e);
        }

        protected void OnJalneLioWizardForward(object sender, RoutedEventArgs e)
        {
            Events.OnJalneLioWizardForward(sender, e);
        }

        protected void OnJalneLioWizardBack(object sender, RoutedEventArgs e)
        {
            Events.OnJalneLioWizardBack(sender, e);
        }

        protected void OnJalneLioWizardCancel(object sender, RoutedEventArgs e)
        {
            Events.OnJalneLioWizardCancel(sender, e);
        }

        protected void OnJalneLioWizardSetExactSum(object sender, RoutedEventArgs e)
        {
            Events.OnJalneLioWizardSetExactSum(sender, e);
        }
    }
}
