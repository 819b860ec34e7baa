using System;
using System.Windows.Input;
using Eto.Forms;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Adds a Close action the window fills in and a command that runs it; with no window attached,
    /// closing does nothing.
    /// </summary>
    public abstract class BaseViewModelCloseWindows : BaseViewModel, ICloseWindows
    {
        public Action Close { get; set; }

        /// <summary>
        /// Command that runs the close action of the window.
        /// </summary>
        public ICommand CloseCommand { get; }

        public BaseViewModelCloseWindows()
        {
            CloseCommand = new RelayCommand(CloseWindow);
        }

        /// <summary>
        /// Subclasses override this to change what CloseCommand does.
        /// </summary>
        protected virtual void CloseWindow()
        {
            Close?.Invoke();
        }
    }
}
