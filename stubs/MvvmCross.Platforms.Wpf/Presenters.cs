// Stand-in for the MvvmCross.Platforms.Wpf package, written from this repository's callers:
// the WPF view presenter. It finds the view of a view model by name (FooViewModel -> FooView or
// Foo, preferring the namespace with .Views for .ViewModels), sets the view model as its
// DataContext and shows it: a Window as a window (modal if its MvxWindowPresentation says so),
// any other element in its own window, or as content of the root when it carries
// MvxContentPresentation. Close hides it again and runs the view model's view lifecycle.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Presenters.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public abstract class MvxBasePresentationAttribute : Attribute
    {
        public Type ViewModelType { get; set; }
        public Type ViewType { get; set; }
    }

    public class MvxWindowPresentationAttribute : MvxBasePresentationAttribute
    {
        public string Identifier { get; set; }
        public bool Modal { get; set; }
    }

    public class MvxContentPresentationAttribute : MvxBasePresentationAttribute
    {
        public string WindowIdentifier { get; set; }
        public bool StackNavigation { get; set; } = true;
    }
}

namespace MvvmCross.Platforms.Wpf.Presenters
{
    public interface IMvxWpfViewPresenter : IMvxViewPresenter
    {
    }

    public class MvxWpfViewPresenter : IMvxWpfViewPresenter
    {
        private readonly ContentControl _root;
        private readonly Dictionary<IMvxViewModel, FrameworkElement> _shown = new();
        private readonly Stack<object> _rootContents = new();
        private Dictionary<string, List<Type>> _viewTypes;

        public MvxWpfViewPresenter(ContentControl root) => _root = root;

        /// <summary>Assemblies searched for views: every loaded one that is not dynamic.</summary>
        protected virtual IEnumerable<Assembly> GetViewAssemblies()
            => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic);

        protected virtual Type FindViewType(Type viewModelType)
        {
            _viewTypes ??= GetViewAssemblies()
                .SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
                })
                .Where(t => !t.IsAbstract && typeof(FrameworkElement).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                .GroupBy(t => t.Name)
                .ToDictionary(g => g.Key, g => g.ToList());

            var name = viewModelType.Name;
            var baseName = name.EndsWith("ViewModel", StringComparison.Ordinal) ? name[..^"ViewModel".Length] : name;
            var viewNamespace = viewModelType.Namespace?.Replace(".ViewModels", ".Views");
            return new[] { baseName + "View", baseName }
                .SelectMany(n => _viewTypes.TryGetValue(n, out var types) ? types : Enumerable.Empty<Type>())
                .OrderByDescending(t => t.Namespace == viewNamespace || t.Namespace == viewModelType.Namespace)
                .FirstOrDefault();
        }

        public virtual Task<bool> Show(MvxViewModelRequest request)
        {
            var viewModel = (request as MvxViewModelInstanceRequest)?.ViewModelInstance
                            ?? (IMvxViewModel)Mvx.IoCProvider.IoCConstruct(request.ViewModelType);
            var viewType = FindViewType(viewModel.GetType());
            if (viewType == null)
                return Task.FromResult(false);

            // The root window already is this view (the apps build their main window themselves).
            if (_root != null && viewType.IsInstanceOfType(_root))
            {
                _root.DataContext ??= viewModel;
                return Task.FromResult(true);
            }

            var view = (FrameworkElement)Activator.CreateInstance(viewType);
            view.DataContext = viewModel;
            _shown[viewModel] = view;
            viewModel.ViewCreated();
            viewModel.ViewAppearing();

            var contentAttribute = viewType.GetCustomAttribute<MvxContentPresentationAttribute>();
            if (contentAttribute != null && _root != null && view is not Window)
            {
                if (contentAttribute.StackNavigation && _root.Content != null)
                    _rootContents.Push(_root.Content);
                _root.Content = view;
                viewModel.ViewAppeared();
                return Task.FromResult(true);
            }

            var window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight, Title = viewType.Name };
            if (Application.Current?.MainWindow != null && !ReferenceEquals(Application.Current.MainWindow, window))
                window.Owner = Application.Current.MainWindow;
            window.Closed += (_, _) => Closed(viewModel);
            viewModel.ViewAppeared();
            if (viewType.GetCustomAttribute<MvxWindowPresentationAttribute>()?.Modal == true)
                window.ShowDialog();
            else
                window.Show();
            return Task.FromResult(true);
        }

        /// <summary>No presentation hints are handled by this presenter.</summary>
        public virtual Task<bool> ChangePresentation(MvxPresentationHint hint) => Task.FromResult(false);

        public virtual Task<bool> Close(IMvxViewModel viewModel)
        {
            if (!_shown.TryGetValue(viewModel, out var view))
                return Task.FromResult(false);
            if (view.Parent is Window window)
                window.Close();
            else if (view is Window own)
                own.Close();
            else if (_root != null && ReferenceEquals(_root.Content, view))
            {
                _root.Content = _rootContents.Count > 0 ? _rootContents.Pop() : null;
                Closed(viewModel);
            }
            return Task.FromResult(true);
        }

        private void Closed(IMvxViewModel viewModel)
        {
            if (!_shown.Remove(viewModel))
                return;
            viewModel.ViewDisappearing();
            viewModel.ViewDisappeared();
            viewModel.ViewDestroy();
        }
    }
}
