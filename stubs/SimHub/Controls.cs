// Stand-in for SimHub's plugin SDK (SimHub.Plugins.dll): the styled buttons and the control editor
// the plugin's XAML uses. Plain WPF controls; the host program is not on this machine.
using System.Windows.Controls;

namespace SimHub.Plugins.Styles
{
    public class SHButtonPrimary : Button { }

    public class SHButtonSecondary : Button { }
}

namespace SimHub.Plugins.UI
{
    /// <summary>Lets the user bind an input to a plugin action; here it only shows the action's name.</summary>
    public class ControlsEditor : ContentControl
    {
        private string _friendlyName;

        public string ActionName { get; set; }

        public string FriendlyName
        {
            get { return _friendlyName; }
            set { _friendlyName = value; Content = value; }
        }
    }
}
