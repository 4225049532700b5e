// Stand-in for the Druid.MVVM.WPF4 library's service contracts: navigation between view models,
// message boxes, and the locator that resolves view models and their views.
using Druid.MVVM.WPF4.View;
using Druid.MVVM.WPF4.ViewModel;
using System.Windows;

namespace Druid.MVVM.WPF4.Services
{
    public interface INavigationService
    {
        /// <summary>
        /// Shows the view model's view, initialised with args: inside the shell when inShell,
        /// else in its own window, modal when modal.
        /// </summary>
        void ShowViewModel(IViewModel viewModel, object args, bool inShell, bool modal);
    }

    public interface IDialogService
    {
        /// <summary>
        /// Shows the message over owner and waits for the answer, which it puts in args.Result.
        /// </summary>
        void ShowMessage(IView owner, MessageArgs args);
    }

    public interface IViewModelLocator
    {
        /// <summary>
        /// Registers a view model, built with its constructor's services, and the view shown for it.
        /// </summary>
        void Register<TViewModel, TView>() where TViewModel : class, IViewModel where TView : IView, new();

        T Resolve<T>() where T : class;

        IView CreateView(IViewModel viewModel);
    }

    public enum MessageTypeEnum
    {
        Error,
        Warning,
        Info
    }

    public enum MessageResultEnum
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    public class MessageArgs
    {
        public MessageArgs(MessageTypeEnum type, string title, string text, MessageBoxButton buttons)
        {
            Type = type;
            Title = title;
            Text = text;
            Buttons = buttons;
        }

        public MessageTypeEnum Type { get; }
        public string Title { get; }
        public string Text { get; }
        public MessageBoxButton Buttons { get; }
        public MessageResultEnum Result { get; set; }
    }
}
