/*
 * Base view model that makes itself the DataContext of whatever view is assigned, raises
 * property-change notifications, and can run startup work on a background thread after its view
 * loads. Subclasses call ViewLoaded to start that work. AsyncInit handlers run off the UI thread
 * and report back through AsyncInitProgressChanged and AsyncComplete. Disposing releases the view
 * and is the override point for further cleanup.
 */
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel.ViewModelHelpers;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace VELMEDOR.Core.ViewModel
{
    /// <summary>
    /// Base class for view models. Provides notification methods for data bound controls and a View property. Also provides a Dispose pattern, that 
    /// automatically disposes the view and you can override to dispose of more resources.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private IViewBase view;
        private string title;

        /// <summary>
        /// Raised on a BackgroundWorker thread by ViewLoaded, so handlers must not touch UI objects
        /// directly.
        /// </summary>
        public event EventHandler AsyncInit;
        public event ProgressChangedEventHandler AsyncInitProgressChanged;
        public event EventHandler AsyncComplete;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void Disposing()
        {
            // This conversion compiles only because IViewBase is itself IDisposable; a null view
            // is skipped, and clearing the field afterwards makes repeated Dispose calls do
            // nothing.
            IDisposable d = this.view;
            d?.Dispose();

            this.view = null;
        }

        protected void ViewLoaded()
        {
            // Only subscribers attached before this call count; if there are none, no worker is
            // created and AsyncComplete is never raised.
            if (this.AsyncInit != null)
            {
                BackgroundWorker backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += delegate { this.AsyncInit?.Invoke(this, EventArgs.Empty); };
                backgroundWorker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs args) { this.AsyncInitProgressChanged?.Invoke(this, new ProgressChangedEventArgs(args.ProgressPercentage, args.UserState)); };
                // When started from the UI thread, this completion event is raised back on that
                // thread. Its args are the worker's AsyncCompletedEventArgs, whose Error holds what
                // an AsyncInit handler threw (null when loading succeeded).
                backgroundWorker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args) { this.AsyncComplete?.Invoke(this, args); };
                backgroundWorker.RunWorkerAsync();
            }
        }

        public IViewBase View
        {
            get
            {
                return this.view;
            }
            set
            {
                if (this.view != value)
                {
                    this.view = value;
                    // Pointing the view's DataContext here makes its bindings resolve against this
                    // view model; assigning null leaves the previous view's DataContext as it was.
                    if (this.view != null)
                        this.view.DataContext = this;
                }
                // Raised even when the same instance is reassigned, unlike Title, which notifies
                // only on change.
                this.OnPropertyChanged("View");
            }
        }

        public void CreateView(IViewBase parent, string viewClass)
        {
            this.View = ViewService.CreateView(parent, viewClass);
        }

        public MessageBoxResult MessageBox(string message, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            IMessageBoxService service;
            // The first call without a registered service registers a DefaultMessageBoxService, so
            // later calls from any view model reuse it.
            if (ServiceLocator.HasService<IMessageBoxService>())
                service = ServiceLocator.Get<IMessageBoxService>(false);
            else
            {
                service = new DefaultMessageBoxService();
                ServiceLocator.RegisterService<IMessageBoxService>(service);
            }

            return service.Show(this, message, caption, button, icon);
        }

        public IViewBase ParentView
        {
            get
            {
                // Only Window-based views have an owner; a non-Window view, a missing owner, or an
                // owner that is not an IViewBase all yield null.
                Window w = this.view as Window;
                if (w != null)
                {
                    IViewBase p = w.Owner as IViewBase;
                    if (p != null)
                        return p;
                }
                return null;
            }
            set
            {
                Window p = value as Window;
                Window ths = this.view as Window;
                // The assignment is silently ignored unless both this view and the new parent are
                // Windows.
                if (ths != null && p != null)
                {
                    ths.Owner = p;
                }
            }
        }

        public void Dispose()
        {
            this.Disposing();
        }

        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                if (this.title != value)
                {
                    this.title = value;
                    this.OnPropertyChanged("Title");
                }
            }
        }
    }
}
