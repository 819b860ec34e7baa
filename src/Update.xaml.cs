/*
 * Shows the update list over an UpdateViewModel that is its DataContext. Once the window is
 * loaded, it lets the view model close the window and awaits the view model's Load. Once the
 * content is rendered, the items scroll viewer returns to the top.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.UI
{
  public partial class Update : Window
  {
    public readonly UpdateViewModel ViewModel;

    public Update(IRemoteStorageManager rsm, IFileLogger logger)
    {
      InitializeComponent();
      new Microsoft.Xaml.Behaviors.DefaultTriggerAttribute(typeof(System.Windows.Trigger), typeof(Microsoft.Xaml.Behaviors.TriggerBase), null);

      ViewModel = new UpdateViewModel(rsm, logger);
      DataContext = ViewModel;
      this.Loaded += Update_Loaded;

      ContentRendered += Content_Rendered;
    }

    private void Content_Rendered(object sender, EventArgs e)
    {
      UpdateItemsScrollViewer.ScrollToTop();
    }

    private async void Update_Loaded(object sender, RoutedEventArgs e)
    {
      if (this.DataContext is UpdateViewModel vm)
      {
        vm.Close += () => Close();
        await vm.Load();
      }
    }

    private void ListView_Loaded(object sender, RoutedEventArgs e)
    {
      // A list with no selection scrolls to its last item, an empty list does nothing, and
      // otherwise the selected item is brought into view.
      var lv = (ListView)sender;
      if (lv.SelectedItem == null)
      {
        var lastIndex = lv.Items.Count - 1;
        if (lastIndex >= 0)
        {
          var lastItem = lv.Items[lastIndex];
          lv.ScrollIntoView(lastItem);
        }
      }
      else
      {
        lv.ScrollIntoView(lv.SelectedItem);
      }
    }
  }
}
