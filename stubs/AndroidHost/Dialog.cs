// Stand-in for the dialogs that Xamarin.Forms' Android platform shows for Page.DisplayAlert and DisplayActionSheet
// (no drawing): each stays showing until a caller answers it as a tap on one of its buttons would.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AndroidHost
{
    public sealed class Dialog
    {
        private static readonly List<Dialog> Showing = new List<Dialog>();
        private static readonly object Subscriber = new object();
        private static bool _subscribed;
        private readonly Action<string> _answer;

        private Dialog(Page page, string title, string message, IEnumerable<string> buttons, Action<string> answer)
        {
            Page = page;
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => b != null).ToArray();
            _answer = answer;
        }

        public Page Page { get; }

        public string Title { get; }

        public string Message { get; }

        /// <summary>
        /// The buttons in the order shown (an action sheet's destruction, its buttons, then cancel).
        /// </summary>
        public IReadOnlyList<string> Buttons { get; }

        internal static IReadOnlyList<Dialog> Open
        {
            get
            {
                lock (Showing)
                    return Showing.ToArray();
            }
        }

        /// <summary>
        /// Taps the button: the dialog closes and the page's awaited task completes with the button's result.
        /// </summary>
        public void Answer(string buttonText)
        {
            if (buttonText == null || !Buttons.Contains(buttonText))
                throw new ArgumentException($"The dialog \"{Title}\" has no button \"{buttonText}\"", nameof(buttonText));
            Host.RunOnMainThread(() =>
            {
                lock (Showing)
                    if (!Showing.Remove(this))
                        throw new InvalidOperationException($"The dialog \"{Title}\" is no longer showing");
                _answer(buttonText);
            });
        }

        /// <summary>
        /// As an activity loads the app: the pages' dialog signals are listened to, and an earlier activity's dialogs are gone.
        /// </summary>
        internal static void Subscribe()
        {
            lock (Showing)
                Showing.Clear();
            if (_subscribed)
                return;
            _subscribed = true;
            MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName, (page, args) =>
                Show(new Dialog(page, args.Title, args.Message, new[] { args.Accept, args.Cancel }, text => args.SetResult(text == args.Accept))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Subscriber, Page.ActionSheetSignalName, (page, args) =>
                Show(new Dialog(page, args.Title, null, new[] { args.Destruction }.Concat(args.Buttons).Append(args.Cancel), args.SetResult)));
        }

        private static void Show(Dialog dialog)
        {
            lock (Showing)
                Showing.Add(dialog);
        }
    }
}
