/*
 * Hosts the import window around its view model: the constructor wires the view model's events and
 * binds it as the data context, and loading waits until the window is shown. Column widths and the
 * rendered description follow the view model's notifications. The maintainer and remove buttons
 * act on the selected search result and hand the work to the view model only after the user
 * confirms in a dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.UI
{
  /// <summary>
  /// Search-and-import window. The plug-in listens to the view model's events (ClusterImported,
  /// HopsImported, SnippetImported, ScriptImported, DefinitionRemoved, ResultsItemSelected).
  /// </summary>
  public partial class Import : Window
  {
    public readonly ImportViewModel ViewModel;
    /// <summary>
    /// Lets dialogs opened from this window be placed relative to the host application's window.
    /// </summary>
    private readonly IntPtr rhinoAppWindowHandle;
    private readonly IFileLogger logger;

    public Import(IRemoteStorageManager rsm, ICanvasContext cc, bool isHopsInstalled, Action<string> openIfNeededAndSwitchToFn,
      Func<ICanvasDocumentNode, string, string, string, IFileLogger, Guid?> addClusterToActiveCanvasFn,
      Func<string, string, IFileLogger, Guid?> addHopsToActiveCanvasFn,
      Func<IHierarchy, string, string, string, IFileLogger, List<Guid>> addSnippetToActiveCanvasFn,
      Func<ContentFormat, string, string, string, string, IFileLogger, Guid?> addScriptToActiveCanvasFn,
      IntPtr rhinoAppWindowHandle,
      IFileLogger logger)
    {
      // Must run first, since the handlers below touch the named columns and the description
      // viewer.
      InitializeComponent();
      this.rhinoAppWindowHandle = rhinoAppWindowHandle;
      this.logger = logger;

      ViewModel = new ImportViewModel(rsm, cc, isHopsInstalled, openIfNeededAndSwitchToFn, addClusterToActiveCanvasFn,
        addHopsToActiveCanvasFn, addSnippetToActiveCanvasFn, addScriptToActiveCanvasFn, logger);
      // The view model raises this event without a null check, so it is handled before anything can
      // set a column flag.
      ViewModel.OnColumnVisibilityUpdate += UpdateColumnVisibility;
      ViewModel.PropertyChanged += ViewModel_PropertyChanged;
      DataContext = ViewModel;
      // Loading waits until the window is on screen.
      Loaded += Import_Loaded;
    }

    private async void Import_Loaded(object sender, RoutedEventArgs e)
    {
      // Lets the view model close the window.
      ViewModel.Close += () => Close();
      await ViewModel.Load();
    }

    private void UpdateColumnVisibility()
    {
      // A NaN width makes the column size to its content, and 0 hides it.
      VersionsColumn.Width = ViewModel.IsVersionColumnVisible ? double.NaN : 0;
      StorageLocationColumn.Width = ViewModel.IsStorageLocationColumnVisible ? double.NaN : 0;
      PlatformColumn.Width = ViewModel.IsPlatformColumnVisible ? double.NaN : 0;
      OwnerColumn.Width = ViewModel.IsOwnerColumnVisible ? double.NaN : 0;
    }

    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Selection changes re-render too; Invoke moves the work to the UI thread when the
      // notification comes from another thread.
      if (e.PropertyName == nameof(ImportViewModel.DescriptionMarkdown) || e.PropertyName == nameof(ImportViewModel.SelectedSearchResult))
        Dispatcher.Invoke(() => DescriptionViewer.Document = UIHelper.CreateFlowDocumentWithMarkdown(ViewModel.DescriptionMarkdown));
    }

    /// <summary>
    /// The location filter applies on the next search, so a new pick runs one.
    /// </summary>
    private void LocationFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      ViewModel.UpdateSearchCommand.Execute(null);
    }

    private async void ChangeMaintainer_Click(object sender, RoutedEventArgs e)
    {
      var row = ViewModel.SelectedSearchResult;
      if (row == null)
        return;

      // An empty dictionary stands in when the location has no other collaborators, so the dialog
      // still opens.
      var changeOwner = new ChangeOwner(row.Name, row.MaintainerName,
        ViewModel.OtherCollaboratorsLoginsByName(row.LocationIndex) ?? new Dictionary<string, string>());
      // Places the dialog using this window's position and size.
      UIHelper.Position(changeOwner, rhinoAppWindowHandle, Left, Top, Width, Height, logger);

      // ShowDialog returns a nullable bool; false or null counts as cancel.
      if (changeOwner.ShowDialog() == true)
        await ViewModel.ChangeMaintainer(row.LocationIndex, changeOwner.NewMaintainerName);
    }

    private async void RemoveDefinition_Click(object sender, RoutedEventArgs e)
    {
      var row = ViewModel.SelectedSearchResult;
      if (row == null)
        return;

      // Nothing is removed unless the user answers Yes.
      if (MessageBox.Show($"This will remove every version of {row.Name} from {row.StorageLocation}.\n\nAre you sure you want to proceed?",
        "Remove Definition", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        await ViewModel.RemoveDefinition(row.LocationIndex, row.Slug);
    }
  }
}
