using System.IO;
using solbetix.KeyBindings;
using Xunit;

namespace solbetix.Tests.Main;

public class KeyBindingTests
{
    // Numbers of System.Windows.Input.Key and ModifierKeys (the tests run without WPF).
    private const int KeyZ = 69, KeyF3 = 92, Alt = 1, Control = 2;

    private static string NeueDatei()
    {
        var dir = Directory.CreateTempSubdirectory("kb").FullName;
        return Path.Combine(dir, "tastenbelegung_1.xml");
    }

    [Fact]
    public void KeyIsSavedForTheUserAndFoundAfterReload()
    {
        var datei = NeueDatei();
        var manager = new KeyBindingManager(datei);
        manager.SetKeyBinding(AppAction.GroupMain.Id, "abmelden", KeyZ, Control);
        manager.Save();

        var geladen = new KeyBindingManager(datei);
        Assert.Equal("abmelden", geladen.FindAction(AppAction.GroupMain, KeyZ, Control).Id);
        Assert.Null(geladen.FindAction(AppAction.GroupMain, KeyZ, Control | Alt));
        Assert.Null(geladen.FindAction(AppAction.GroupPatient, KeyZ, Control));
        // Another user's file keeps the standard keys.
        Assert.Null(new KeyBindingManager(Path.Combine(Path.GetDirectoryName(datei), "tastenbelegung_2.xml")).FindAction(AppAction.GroupMain, KeyZ, Control));
        Assert.Equal("patsuchen", geladen.FindAction(AppAction.GroupMain, KeyF3, 0).Id);
    }

    [Fact]
    public void KeyTakenFromOtherActionOfTheGroupOnly()
    {
        var manager = new KeyBindingManager(NeueDatei());
        manager.SetKeyBinding(AppAction.GroupMain.Id, "einstellungen", KeyF3, 0);

        Assert.Equal("einstellungen", manager.FindAction(AppAction.GroupMain, KeyF3, 0).Id);
        Assert.Null(manager.GetKeyBinding(AppAction.GroupMain.Id, "patsuchen"));

        // Key.None removes the key: nothing is found for "no key".
        manager.SetKeyBinding(AppAction.GroupMain.Id, "einstellungen", 0, 0);
        Assert.Null(manager.GetKeyBinding(AppAction.GroupMain.Id, "einstellungen"));
        Assert.Null(manager.FindAction(AppAction.GroupMain, 0, 0));
    }
}
