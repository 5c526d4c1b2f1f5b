using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PlatformChat.ViewModels
{
    /// <summary>
    /// Property change notification shared by the view models.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
