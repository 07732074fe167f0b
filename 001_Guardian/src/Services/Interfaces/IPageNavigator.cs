/*
 * Moves between PageKey pages by call or through an ICommand; CurrentPage is nullable.
 */
using System.Windows.Input;

namespace Guardian.Services.Interfaces
{
    public interface IPageNavigator
    {
        PageKey? CurrentPage { get; }

        void Navigate(PageKey page, object parameter = null);

        ICommand NavigateCommand { get; }
    }
}
