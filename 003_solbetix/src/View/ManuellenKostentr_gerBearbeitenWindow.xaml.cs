/*
 * Dialog window that sends key presses to its view model and to the selection button of
 * KassenNummerTextBox, and on load shows the bound shortcut in that button's tooltip.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using solbetix.KeyBindings;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.View;

namespace solbetix.View
{
	/// <summary>
	/// Interaktionslogik für ManuellenKostenträgerBearbeitenWindow.xaml
	/// </summary>
	public partial class ManuellenKostenträgerBearbeitenWindow : Window, IViewBase
	{
		public ManuellenKostenträgerBearbeitenWindow()
		{
			InitializeComponent();
		}

		private void UIElement_OnKeyUp(object sender, KeyEventArgs e)
		{
			var key = e.Key == Key.System ? e.SystemKey : e.Key;
			if (ServiceLocator.Get<KeyBindingManager>(false).IsKeyBoundToAction(AppAction.GroupCommon, key, e.KeyboardDevice.Modifiers, out KeyAction attribute))
			{
				// Only the "auswahldialog" action in the common group runs the text box's button
				// command.
				if (attribute.Id == "auswahldialog")
					this.KassenNummerTextBox.ButtonCommand?.Execute(null);
			}
		}

		private void ManuellenKostenträgerBearbeitenWindow_OnLoaded(object sender, RoutedEventArgs e)
		{
			this.Loaded -= ManuellenKostenträgerBearbeitenWindow_OnLoaded;
			// Searches all bindings by ActionId; with no binding or Key.None, the XAML tooltip
			// stays.
			var kb = ServiceLocator.Get<KeyBindingManager>(false).KeyBindings.FirstOrDefault(k => k.ActionId == "auswahldialog");
			if (kb == null || kb.Key == Key.None)
				return;
			var key = KeyBindingManager.GetKeyName(kb.Key, kb.ModifierKeys);
			this.KassenNummerTextBox.ButtonToolTip = $"Taste {key} für Auswahl drücken";
		}

		private void ManuellenKostenträgerBearbeitenWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			var k = e.Key == Key.System ? e.SystemKey : e.Key;
			// Without this view model in the DataContext, the key is left unhandled.
			var vm = this.DataContext as ManuellenKostenträgerBearbeitenViewModel;
			if (vm != null)
				e.Handled = vm.HandleKeyPress(k, e.KeyboardDevice.Modifiers);
		}

		public void Dispose()
		{
		}
	}
}
