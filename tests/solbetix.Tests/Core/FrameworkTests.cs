using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using Xunit;

namespace solbetix.Tests.Core;

[Collection("ServiceLocator")]
public class FrameworkTests
{
    [Fact]
    public void RelayCommandRunsActionAndResetsIsExecuting()
    {
        object seen = null;
        RelayCommand command = null;
        bool executingInside = false;
        command = new RelayCommand(p => { seen = p; executingInside = command.IsExecuting; }, p => p is int);

        Assert.True(command.CanExecute(1));
        Assert.False(command.CanExecute("x"));
        command.Execute(1);

        Assert.Equal(1, seen);
        Assert.True(executingInside);
        Assert.False(command.IsExecuting);
    }

    [Fact]
    public void RelayCommandExceptionGoesToHandlerOrPropagates()
    {
        var command = new RelayCommand(_ => throw new InvalidOperationException("kaputt"));
        try
        {
            RelayCommand.CommandException = null;
            Assert.Throws<InvalidOperationException>(() => command.Execute(null));
            Assert.False(command.IsExecuting);

            UnhandledExceptionEventArgs reported = null;
            RelayCommand.CommandException = (_, e) => reported = e;
            command.Execute(null);
            Assert.Equal("kaputt", ((Exception)reported.ExceptionObject).Message);
            Assert.False(reported.IsTerminating);
            Assert.False(command.IsExecuting);
        }
        finally
        {
            RelayCommand.CommandException = null;
        }
    }

    private class Zähler
    {
        private static int nächste;
        public int Nummer { get; } = ++nächste;
    }

    [Fact]
    public void ServiceLocatorServesInstancesFactoriesAndTimedServices()
    {
        Assert.False(ServiceLocator.HasService<Zähler>());
        Assert.Null(ServiceLocator.Get<Zähler>());

        ServiceLocator.RegisterService(() => new Zähler());
        Assert.True(ServiceLocator.HasService<Zähler>());
        var shared = ServiceLocator.Get<Zähler>();
        Assert.Same(shared, ServiceLocator.Get<Zähler>(false));
        var own = ServiceLocator.Get<Zähler>(true);
        Assert.NotSame(shared, own);
        Assert.NotSame(own, ServiceLocator.Get<Zähler>(true));

        var instance = new Zähler();
        ServiceLocator.RegisterService(instance);
        Assert.Same(instance, ServiceLocator.Get<Zähler>());

        ServiceLocator.RegisterTimedService(new DateTime(2025, 1, 1), "ICD 2025");
        ServiceLocator.RegisterTimedService(new DateTime(2026, 1, 1), "ICD 2026");
        Assert.Null(ServiceLocator.GetTimedService<string>(new DateTime(2024, 12, 31)));
        Assert.Equal("ICD 2025", ServiceLocator.GetTimedService<string>(new DateTime(2025, 12, 31, 23, 0, 0)));
        Assert.Equal("ICD 2026", ServiceLocator.GetTimedService<string>(new DateTime(2027, 3, 1)));
    }

    [Fact]
    public void DialogViewModelClosesViewAndAsksThroughMessageBoxService()
    {
        var messages = new TestMessageBoxService { Answer = MessageBoxResult.Yes };
        ServiceLocator.RegisterService<IMessageBoxService>(messages);
        var view = new TestView();
        var vm = new DialogViewModel { View = view };

        Assert.Same(vm, view.DataContext);
        vm.OkCommand.Execute(null);
        Assert.True(view.DialogResult);
        vm.CancelCommand.Execute(null);
        Assert.False(view.DialogResult);

        Assert.Equal(MessageBoxResult.Yes, vm.MessageBox("Löschen?", "Frage", MessageBoxButton.YesNo, MessageBoxImage.Question));
        vm.MessageBox("Gespeichert", "Info");
        vm.MessageBox("Fehler", "Info", icon: MessageBoxImage.Error);
        Assert.Equal(
            new[] { (MessageBoxButton.YesNo, MessageBoxImage.Question), (MessageBoxButton.OK, MessageBoxImage.None), (MessageBoxButton.OK, MessageBoxImage.Error) },
            messages.Shown.Select(m => (m.Button, m.Image)));

        vm.Dispose();
        Assert.True(view.Disposed);
        Assert.Null(vm.View);
    }

    private class LadeViewModel : ViewModelBase
    {
        public void Geladen() => ViewLoaded();
    }

    [Fact]
    public void AsyncInitErrorReachesAsyncComplete()
    {
        var vm = new LadeViewModel();
        vm.AsyncInit += (_, _) => throw new InvalidOperationException("Daten fehlen");
        var fertig = new ManualResetEventSlim();
        EventArgs abschluss = null;
        vm.AsyncComplete += (_, e) => { abschluss = e; fertig.Set(); };
        // started on a thread without the test runner's synchronization context
        var start = new Thread(vm.Geladen);
        start.Start();
        start.Join();

        Assert.True(fertig.Wait(5000));
        Assert.Equal("Daten fehlen", Assert.IsAssignableFrom<System.ComponentModel.AsyncCompletedEventArgs>(abschluss).Error?.Message);
    }
}
