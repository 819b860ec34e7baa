using System.Windows;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.UI
{
  /// <summary>
  /// Publish window. The plug-in sets the view model's Prepare before showing it and listens to
  /// its Published event.
  /// </summary>
  public partial class Publish : Window
  {
    public readonly PublishViewModel ViewModel;

    public Publish(IRemoteStorageManager rsm, IFileLogger logger)
    {
      InitializeComponent();
      ViewModel = new PublishViewModel(rsm, logger);
      DataContext = ViewModel;
      Loaded += Publish_Loaded;
    }

    private async void Publish_Loaded(object sender, RoutedEventArgs e)
    {
      ViewModel.Close += () => Close();
      await ViewModel.Load();
    }
  }
}
