/*
 * Base for the view models, raising PropertyChanged for whichever property name a subclass passes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace DefinitionLibrary.UI
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public BaseViewModel()
        {

        }

        /// <summary>
        /// CallerMemberName supplies the calling member's name when no argument is given; the
        /// subclasses here pass explicit names.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
