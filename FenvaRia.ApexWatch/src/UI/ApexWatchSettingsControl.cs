using FenvaRia.ApexWatch.Core;
using System.Windows;
using System.Windows.Controls;

namespace FenvaRia.ApexWatch.UI
{
    /// <summary>
    /// SimHub instantiates this class, passing the plugin instance. It is a thin host that
    /// rebuilds the page whenever the language or the active profile changes.
    /// </summary>
    public class ApexWatchSettingsControl : UserControl
    {
        /// <summary>
        /// Reads language and profile changes from this plugin instance.
        /// </summary>
        private readonly ApexWatchPlugin _plugin;
        private SettingsPage _page;
        private string _builtLanguage;
        private string _builtProfileId;
        /// <summary>
        /// Guards against subscribing twice when Loaded fires more than once, and against
        /// unsubscribing when not subscribed.
        /// </summary>
        private bool _subscribed;

        public ApexWatchSettingsControl(ApexWatchPlugin plugin)
        {
            _plugin = plugin;
            BuildPage(0);

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Replaces the whole page and records the language and profile it was built for, keeping
        /// the tab the user was on.
        /// </summary>
        private void BuildPage(int tab)
        {
            _page = new SettingsPage(_plugin) { SelectedTab = tab };
            Content = _page;
            _builtLanguage = Loc.Current;
            _builtProfileId = _plugin.ActiveProfile?.Id;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Changes made while unloaded were not observed, so the page is rebuilt if the
            // language or the active profile moved on meanwhile.
            if (_builtLanguage != Loc.Current || _builtProfileId != _plugin.ActiveProfile?.Id)
                BuildPage(_page?.SelectedTab ?? 0);

            if (_subscribed)
                return;

            Loc.LanguageChanged += OnLanguageOrProfileChanged;
            _plugin.ProfileChanged += OnLanguageOrProfileChanged;
            _subscribed = true;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_subscribed)
                return;

            // Unsubscribing on Unloaded stops the static Loc event from keeping this control
            // alive.
            Loc.LanguageChanged -= OnLanguageOrProfileChanged;
            _plugin.ProfileChanged -= OnLanguageOrProfileChanged;
            _subscribed = false;
        }

        /// <summary>
        /// Events may arrive off the UI thread, so the rebuild is queued on the dispatcher.
        /// </summary>
        private void OnLanguageOrProfileChanged()
        {
            Dispatcher.BeginInvoke(new System.Action(() => BuildPage(_page?.SelectedTab ?? 0)));
        }
    }
}
