// Stand-in for Acr.UserDialogs: dialogs go to the page's DisplayAlert (the device answers them), loading and toast go to the screen log.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        // MainActivity passes its activity; the dialogs here need nothing from it.
        public static void Init(object activity) { }

        static Page Seite => Application.Current.MainPage;

        public Task<bool> ConfirmAsync(string message, string title, string okText, string cancelText)
            => Seite.DisplayAlert(title, message, okText, cancelText);

        public Task AlertAsync(string message, string title = null, string okText = null)
            => Seite.DisplayAlert(title, message, okText ?? "Ok");

        public void Alert(string message, string title = null) => AlertAsync(message, title);

        public void ShowLoading(string title = null) => Console.WriteLine("[Loading] " + title);

        public void HideLoading() => Console.WriteLine("[Loading] Ende");

        public void Toast(string message, TimeSpan? dismissTimer = null) => Console.WriteLine("[Toast] " + message);
    }
}
