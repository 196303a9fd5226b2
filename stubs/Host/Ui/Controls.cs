// Stand-ins for the host's custom WPF controls (Brarovo.Front.Common.Ui). They exist so the
// plug-in's XAML compiles; nothing here creates them.
using System.Windows.Controls;

namespace Brarovo.Front.Common.Ui.CustomControls
{
    public class ScrollableListBox : ListBox
    {
    }
}

namespace Brarovo.Front.Common.Ui.CustomControls.Numpad
{
    /// <summary>The state behind a numpad; it takes the keys typed while the numpad is active.</summary>
    public interface INumpadStateProvider
    {
        void HandleKeyPress(System.Windows.Input.KeyEventArgs e);
    }

    public class Numpad : Control
    {
    }
}
