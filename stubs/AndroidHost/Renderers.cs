// Stand-in for Xamarin.Forms' Android renderers: ExportRenderer, FormsAppCompatActivity, ViewRenderer, EntryRenderer,
// ElementChangedEventArgs and Color.ToAndroid (renderers make native views that hold state; no drawing), and the
// platform's page lifecycle: the page shown appears, the one replaced disappears.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.Content;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Entry), typeof(EntryRenderer))]

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
            ElementType = handler;
            RendererType = target;
        }

        internal Type ElementType { get; }

        internal Type RendererType { get; }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// This stub derives from Activity, while Forms' own class derives from AppCompatActivity.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private readonly HashSet<Page> _onPlatform = new HashSet<Page>();
        private Application _application;
        private Page _shown;
        private bool _started;
        private bool _paused;

        protected void LoadApplication(Application application)
        {
            // This stub runs without checking for a null application or for Forms.Init having run,
            // while Forms throws in both cases.
            Application.SetCurrentApplication(application);
            _application = application;
            AndroidHost.Dialog.Subscribe();
            application.PageAppearing += (sender, page) =>
            {
                page.IsPlatformEnabled = true;
                _onPlatform.Add(page);
            };
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Show(application.MainPage);
            };
            Show(application.MainPage);
        }

        /// <summary>
        /// As the platform does on a MainPage change: the old page's views go (it disappears and its pages leave the
        /// platform) and the new page's come (a Shell makes its current content first, then the page appears; each
        /// page that appears is on the platform).
        /// </summary>
        private void Show(Page page)
        {
            if (_shown != null)
            {
                _shown.PropertyChanging -= OnShownPropertyChanging;
                _shown.PropertyChanged -= OnShownPropertyChanged;
                _shown.SendDisappearing();
            }
            foreach (var old in _onPlatform)
                old.IsPlatformEnabled = false;
            _onPlatform.Clear();
            _shown = page;
            if (page == null)
                return;
            page.PropertyChanging += OnShownPropertyChanging;
            page.PropertyChanged += OnShownPropertyChanged;
            if (page is Shell shell)
                ShowCurrentContent(shell);
            page.SendAppearing();
        }

        /// <summary>
        /// A NavigationPage's pages come and go as it pushes and pops; a Shell makes the content it switches to.
        /// </summary>
        private void OnShownPropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            if (sender is NavigationPage navigationPage && e.PropertyName == NavigationPage.CurrentPageProperty.PropertyName)
                navigationPage.CurrentPage?.SendDisappearing();
        }

        private void OnShownPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is NavigationPage navigationPage && e.PropertyName == NavigationPage.CurrentPageProperty.PropertyName)
                navigationPage.CurrentPage?.SendAppearing();
            else if (sender is Shell shell && e.PropertyName == Shell.CurrentStateProperty.PropertyName)
                ShowCurrentContent(shell);
        }

        /// <summary>
        /// Makes the current ShellContent's page, as the Shell's renderer does; Forms then makes it appear.
        /// </summary>
        private static void ShowCurrentContent(Shell shell) =>
            (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();

        protected override void OnStart()
        {
            base.OnStart();
            if (_started)
                return;
            _started = true;
            _application?.SendStart();
        }

        protected override void OnPause()
        {
            base.OnPause();
            _paused = true;
            _application?.SendSleep();
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (!_paused)
                return;
            _paused = false;
            _application?.SendResume();
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    /// <summary>
    /// This stub's interface has only these three members, far fewer than Forms'
    /// IVisualElementRenderer, which also covers layout, measurement and element-change events.
    /// </summary>
    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }

        global::Android.Views.View View { get; }

        void SetElement(VisualElement element);
    }

    /// <summary>
    /// Makes the native control for its element and keeps focus in step both ways.
    /// </summary>
    public abstract class ViewRenderer<TView, TNativeView> : IVisualElementRenderer
        where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context)
        {
            Context = context;
        }

        public TView Element { get; private set; }

        public TNativeView Control { get; private set; }

        protected Context Context { get; }

        VisualElement IVisualElementRenderer.Element => Element;

        global::Android.Views.View IVisualElementRenderer.View => Control;

        public void SetElement(VisualElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
                oldElement.FocusChangeRequested -= OnFocusChangeRequested;
            Element = (TView)element;
            Element.FocusChangeRequested += OnFocusChangeRequested;
            OnElementChanged(new ElementChangedEventArgs<TView>(oldElement, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            if (Control == null && e.NewElement != null)
                SetNativeControl(CreateNativeControl());
        }

        protected abstract TNativeView CreateNativeControl();

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            control.FocusChange += (sender, args) => OnNativeFocusChanged(args.HasFocus);
        }

        protected virtual void OnNativeFocusChanged(bool hasFocus) =>
            ((IElementController)Element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, hasFocus);

        private void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs e)
        {
            if (Control == null)
                return;
            if (e.Focus)
                e.Result = Control.RequestFocus();
            else
            {
                Control.ClearFocus();
                e.Result = true;
            }
        }
    }

    /// <summary>
    /// An EditText that shows the Entry's text and placeholder and passes typed text back.
    /// </summary>
    public class EntryRenderer : ViewRenderer<Entry, EditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        protected override EditText CreateNativeControl() => new EditText(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            var isNew = Control == null;
            base.OnElementChanged(e);
            if (isNew && Control != null)
                Control.TextChanged += (sender, args) => ((IElementController)Element).SetValueFromRenderer(Entry.TextProperty, Control.Text);
            if (e.OldElement != null)
                e.OldElement.PropertyChanged -= OnElementPropertyChanged;
            if (e.NewElement == null)
                return;
            e.NewElement.PropertyChanged += OnElementPropertyChanged;
            Control.Text = e.NewElement.Text;
            Control.Hint = e.NewElement.Placeholder;
        }

        private void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // In this stub only Text and Placeholder are kept in step, while Forms' EntryRenderer
            // also updates properties such as text colour, font and keyboard.
            if (e.PropertyName == Entry.TextProperty.PropertyName)
                Control.Text = Element.Text;
            else if (e.PropertyName == Entry.PlaceholderProperty.PropertyName)
                Control.Hint = Element.Placeholder;
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color color) =>
            new global::Android.Graphics.Color((int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255), (int)(color.A * 255));
    }
}
