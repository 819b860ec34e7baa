/*
 * Runs the settings dialog. The constructor builds a SettingsViewModel from the caller's values,
 * makes it the DataContext, and routes its events to handlers here. Those handlers open modal
 * child windows for signing in, adding a group, and adding, discovering or removing locations.
 * Each child is placed over this window and owned by the host handle through UIHelper.Position. A
 * confirmed result is handed back to the view model and recorded with SetAsAltered. Group handlers
 * follow the ConnGroups collection as groups come and go.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.UI
{
  public partial class SettingsWindow : Window
  {
    private SettingsViewModel viewModel;
    private IntPtr rhinoAppWindowHandle;
    private Dictionary<string, string> contextTypeByListValue;
    private IFileLogger logger { get; }

    public SettingsWindow(
      IRemoteStorageManager rsm,
      Settings settings,
      Dictionary<string, string> links,
      bool isHopsInstalled,
      List<string> rhinoComputeUrls,
      string rhinoComputeApiKey,
      int rhinoComputeTimeoutSeconds,
      int maxConcurrentRequests,
      Action<List<string>, string, int, int> setHopsSettingsFn,
      Dictionary<string, string> contextTypeByListValue,
      IntPtr rhinoAppWindowHandle,
      IFileLogger logger)
    {
      InitializeComponent();

      // Constructing and discarding this attribute makes the runtime load the
      // Microsoft.Xaml.Behaviors assembly; the instance is not kept.
      new Microsoft.Xaml.Behaviors.DefaultTriggerAttribute(typeof(System.Windows.Trigger), typeof(Microsoft.Xaml.Behaviors.TriggerBase), null);

      this.contextTypeByListValue = contextTypeByListValue;
      this.rhinoAppWindowHandle = rhinoAppWindowHandle;

      viewModel = new SettingsViewModel(rsm, settings, links, isHopsInstalled, rhinoComputeUrls, rhinoComputeApiKey, rhinoComputeTimeoutSeconds, maxConcurrentRequests, setHopsSettingsFn, logger);
      DataContext = viewModel;
      Loaded += Settings_Loaded;
      this.logger = logger;
      // Closing fires on every close path, including the Close calls from OnConfirm and from the
      // view model's Close event, so CloseWindowUsingX runs for each of them.
      Closing += (s, e) => { if (viewModel != null) viewModel.CloseWindowUsingX(); }; ;
      viewModel.OnConfirm += OnConfirm;
      viewModel.OnNewConnectionGroup += OnNewConnectionGroup;

      // Groups present now get the four handlers here; groups added later get them from the
      // CollectionChanged handler below.
      foreach (var c in viewModel.ConnGroups)
      {
        c.OnAddNewLocation += OnAddNewConnection;
        c.OnDiscoverLocations += OnDiscoverConnections;
        c.OnAuthenticate += OnAuthenticate;
        c.OnRemoveLocation += OnRemoveConnection;
      }

      // Removed groups are detached again, so events from a group no longer in the list stop
      // reaching these handlers.
      viewModel.ConnGroups.CollectionChanged += (s, e) =>
      {
        if (e.NewItems != null)
          foreach (ConnectionGroupViewModel c in e.NewItems)
          {
            c.OnAddNewLocation += OnAddNewConnection;
            c.OnDiscoverLocations += OnDiscoverConnections;
            c.OnAuthenticate += OnAuthenticate;
            c.OnRemoveLocation += OnRemoveConnection;
          }

        if (e.OldItems != null)
          foreach (ConnectionGroupViewModel c in e.OldItems)
          {
            c.OnAddNewLocation -= OnAddNewConnection;
            c.OnDiscoverLocations -= OnDiscoverConnections;
            c.OnAuthenticate -= OnAuthenticate;
            c.OnRemoveLocation -= OnRemoveConnection;
          }
      };

      // With null settings or no saved connection groups, the window opens on the second tab
      // instead of the first.
      if (settings?.ConnectionGroups == null || !settings.ConnectionGroups.Any())
        TopLevelTabs.SelectedIndex = 1;
    }

    private void OnConfirm(bool newData)
    {
      // The caller's ShowDialog returns this true value.
      DialogResult = true;
      Close();
    }

    private void OnAuthenticate(object sender, AuthenticateWindowArgs e)
    {
      System.Windows.Window window = null;

      // The sign-in window is chosen by the runtime type name of the auth context: a name
      // containing GitHub is tested first, then one containing Graph.
      var name = e.authContext.GetType().Name;
      if (name.Contains("GitHub"))
        window = new AuthenticateGitHub(e.authContext, e.locations, e.label);
      else if (name.Contains("Graph"))
        window = new AuthenticateMicrosoftGraph(e.authContext, e.locations, e.label);

      UIHelper.Position(window, rhinoAppWindowHandle, Left, Top, Width, Height, logger);
      window.ShowDialog();

      // A sign-in that saved new details changes what the settings hold.
      if ((window as AuthenticateGitHub)?.NeedsSaving == true || (window as AuthenticateMicrosoftGraph)?.NeedsSaving == true)
        viewModel.SetAsAltered();
    }

    private void OnNewConnectionGroup(object sender, AddNewConnectionGroupWindowArgs e)
    {
      // This is a flag, not a list: it is true when no group allows multiples. It is also true
      // when there are no groups, since All over an empty sequence returns true.
      var existingContextTypes = viewModel.ConnGroups.All(gvm => gvm.MultipleAllowed == false);
      var addNewContextTypeWindow = new AddAuthContextWindow(
        existingContextTypes,
        viewModel.AuthContextFactoryFn,
        e.existingClientInfo,
        contextTypeByListValue,
        rhinoAppWindowHandle,
        logger);
      UIHelper.Position(addNewContextTypeWindow, rhinoAppWindowHandle, Left, Top, Width, Height, logger);

      var result = addNewContextTypeWindow.ShowDialog();

      // Cancelling, or a dialog that produced no context, leaves the groups unchanged.
      if ((result == true) && (addNewContextTypeWindow.CreatedContext != null))
      {
        viewModel.AddNewGroup(addNewContextTypeWindow.CreatedContext, addNewContextTypeWindow.LocationLabel);
      }
    }

    private void OnAddNewConnection(object sender, AddNewUrlWindowArgs e)
    {
      // Only events raised by a connection group view model are handled, so the new location goes
      // to the group that asked for it.
      if (sender is ConnectionGroupViewModel vm)
      {
        var addNewLocationWindow = new AddLocationWindow(
          e.AuthContext,
          viewModel.LocationFactoryFn,
          e.UriDescriptor,
          e.UriToolTip,
          logger);

        UIHelper.Position(addNewLocationWindow, rhinoAppWindowHandle, Left, Top, Width, Height, logger);
        var result = addNewLocationWindow.ShowDialog();

        if ((result == true) && (addNewLocationWindow.NewLocation != null))
        {
          vm.AddNewConnections(new IRemoteStorageLocation[] { addNewLocationWindow.NewLocation });
          viewModel.SetAsAltered();
        }
      }
    }

    private void OnDiscoverConnections(object sender, DiscoverLocationsWindowArgs e)
    {
      if (sender is ConnectionGroupViewModel vm)
      {
        // This is a function rather than a list, so the discovery window gets the current ids
        // across all groups whenever it calls it. Duplicates are removed: two groups that both
        // hold id a yield one a.
        var existingLocations = new Func<List<string>>(() => viewModel.ConnGroups.SelectMany(cg => cg.Locations.Select(c => c.LocationId)).Distinct().ToList());

        var discoverLocationsWindow = new DiscoverLocationsWindow(
          e.AuthContext,
          viewModel.LocationFactoryFn,
          e.UriDescriptor,
          e.UriToolTip,
          existingLocations,
          logger);

        UIHelper.Position(discoverLocationsWindow, rhinoAppWindowHandle, Left, Top, Width, Height, logger);
        var result = discoverLocationsWindow.ShowDialog();

        if ((result == true) && (discoverLocationsWindow.NewLocations != null))
        {
          // All chosen locations go to the sender group in one call.
          vm.AddNewConnections(discoverLocationsWindow.NewLocations.ToArray());
          viewModel.SetAsAltered();
        }
      }
    }

    private void OnRemoveConnection(object sender, RemoveLocationWindowArgs e)
    {
      if (sender is ConnectionGroupViewModel vm)
      {
        // Nothing is removed unless the user answers Yes.
        if ((MessageBox.Show($"This will remove {e.Location.Label} from the library.\n\nThis will not affect any logic but a (no connection) label will be displayed above any affected clusters or Hops components.\n\nAre you sure you want to proceed?", "Remove Definition", MessageBoxButton.YesNo) == MessageBoxResult.Yes))
        {
          vm.RemoveConnection(e.Location);
          viewModel.SetAsAltered();
        }
      }
    }

    private void Settings_Loaded(object sender, RoutedEventArgs e)
    {
      if (DataContext is SettingsViewModel vm)
      {
        // The view model can close the window through this event, and Load runs only once the
        // window has loaded.
        vm.Close += () => Close();
        vm.Load();
      }
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      // A null URI is ignored. A failed start shows the error text and leaves the event unhandled.
      if (e.Uri == null)
        return;

      try
      {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
        e.Handled = true;
      }
      catch (Exception ex)
      {
        MessageBox.Show("An error occurred: " + ex.Message);
      }
    }

    private void SelectedLocation_KeyDown(object sender, KeyEventArgs e)
    {
      // Ctrl+C copies the selected location's id, and Ctrl still counts when other modifiers are
      // held with it. With nothing selected, the first item is selected so the copy uses it.
      if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
      {
        var list = sender as ListView;
        if (list?.SelectedItem == null)
        {
          if (list.Items.Count > 0)
            list.SelectedIndex = 0;
        }

        if (list?.SelectedItem is IRemoteStorageLocation c)
        {
          Clipboard.SetText(c.LocationId);
          e.Handled = true;
        }
      }
    }

    private void LocationLabel_KeyUp(object sender, KeyEventArgs e)
    {
      // Any key release in a label box marks the settings changed, whether or not the text
      // changed.
      viewModel.SetAsAltered();
    }
  }
}
