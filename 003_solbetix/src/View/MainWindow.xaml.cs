/*
 * Main window code-behind that connects the MainViewModel's events to popups, the patient search
 * box and the tab control, passes key presses on to the view model, and saves and restores the
 * window position. On Loaded it takes the view model from the DataContext, subscribes its
 * handlers, fills in the menu shortcut texts and restores the position from the registry. On
 * Closing it shuts the view model down, writes the position back and shuts down the application.
 * Two hint elements beside the search box are switched by the focus and text handlers.
 */
using solbetix.Util;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using LANMELOR;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using solbetix.KeyBindings;

namespace solbetix.View
{
	/// <summary>
	/// Interaktionslogik für MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, IViewBase
	{
		/// <summary>
		/// Set only in MainWindow_OnLoaded and null before that. The Closing handler allows for
		/// null with ?., but the key, click and toggle handlers dereference it directly.
		/// </summary>
		private MainViewModel vm;

		public MainWindow()
		{
			InitializeComponent();
			// A view created with this window as its parent shows the ModalPanel overlay, and
			// MainWindow_OnActivated collapses it again when this window is reactivated.
			ViewService.ViewCreated += ViewServiceOnViewCreated;
		}

		private void ViewServiceOnViewCreated(IViewBase parent, IViewBase view)
		{
			if (parent == this)
				ModalPanel.Visibility = Visibility.Visible;
		}

		public void Dispose()
		{
			
		}

		private void MainWindow_OnClosed(object sender, EventArgs e)
		{
			Application.Current.Shutdown();
		}

		private void PatSuchTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
		{
			// Hint2 appears only while the box is focused and empty, and then forces Hint1 off so
			// that this handler never leaves both hints visible.
			PatSuchHint2.Visibility = PatSuchTextBox.IsFocused && string.IsNullOrEmpty(PatSuchTextBox.Text) ? Visibility.Visible : Visibility.Hidden;
			if (PatSuchHint2.Visibility == Visibility.Visible) PatSuchHint1.Visibility = Visibility.Hidden;
		}

		private void PatSuchTextBox_OnGotFocus(object sender, RoutedEventArgs e)
		{
			PatSuchHint1.Visibility = Visibility.Hidden;
			// Reruns the text check, which ignores its arguments, so focusing an empty box shows
			// Hint2 at once.
			PatSuchTextBox_OnTextChanged(null, null);
		}

		private void PatSuchTextBox_OnLostFocus(object sender, RoutedEventArgs e)
		{
			// On losing focus, Hint1 shows for an empty box and replaces Hint2.
			PatSuchHint1.Visibility = string.IsNullOrEmpty(PatSuchTextBox.Text) ? Visibility.Visible : Visibility.Hidden;
			if (PatSuchHint1.Visibility == Visibility.Visible) PatSuchHint2.Visibility = Visibility.Hidden;
		}

		private void MainMenuButton_OnClick(object sender, RoutedEventArgs e)
		{
			// The popup is closed, repositioned and reopened so that it opens at the new offsets.
			MainMenuPopup.IsOpen = false;
			MainMenuPopup.PlacementTarget = this;
			// Example: a content width of 1280 gives an offset of 950, which puts the popup's left
			// edge 330 units from the right edge. The vertical offset places it one unit up into
			// the header's bottom edge.
			MainMenuPopup.HorizontalOffset = ((Grid)Content).RenderSize.Width - 330;
			MainMenuPopup.VerticalOffset = HeaderBorder.ActualHeight - 1;
			MainMenuPopup.IsOpen = true;
		}
		
		private void MainWindow_OnClosing(object sender, CancelEventArgs e)
		{
			// The finally block shuts the application down even if the view model shutdown or the
			// registry write throws.
			try
			{
				vm?.Shutdown();
				// Saved as "Left:Top:Width:Height", for example "100:50:1024:768", or as "max"
				// when maximized; RestoreWindowPos parses this format.
				string value = $"{Left}:{Top}:{Width}:{Height}";
				if (WindowState == WindowState.Maximized)
					value = "max";
				RegistryHelper.SetValue("WindowPos", value);
			}
			finally
			{
				Application.Current.Shutdown();
			}
		}

		private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
		{
			// Unsubscribes so the event subscriptions below happen only once.
			this.Loaded -= MainWindow_OnLoaded;
			vm = DataContext as MainViewModel;

			if (vm == null)
				throw new Exception("Kein ViewModel im DataContext");

			// After a patient is selected, the search box is cleared and both hint handlers rerun
			// so the hints match an empty, unfocused box.
			vm.PatientAusgewählt += (o, args) =>
			{
				PatSuchTextBox.Text = string.Empty;
				PatSuchTextBox_OnLostFocus(null, null);
				PatSuchTextBox_OnTextChanged(null, null);
			};

			// Sonstige Events:
			vm.RestoreWindowRequested += VmOnRestoreWindowRequested;
			vm.BeforeRemoveTab += VmOnBeforeRemoveTab;
			vm.PatientSuchenRequested += VmOnPatientSuchenRequested;
			vm.ArztwechselRequested += VmOnArztwechselRequested;
			vm.ArztwechselCompleted += VmOnArztwechselCompleted;

			vm.KeyBindingsChanged += VmOnKeyBindingsChanged;
			// Called once directly so the shortcut texts are filled in at startup, not only after
			// the first change.
			VmOnKeyBindingsChanged(null, EventArgs.Empty);

			LetztePatientenButton.ContextMenu.PlacementTarget = LetztePatientenButton;
			// The search box's key-up handler is attached only when this timer first ticks, after
			// 1000 ms at ContextIdle priority; the tick stops the timer, so it fires once.
			var dt = new DispatcherTimer(DispatcherPriority.ContextIdle);
			dt.Tick += (a, b) =>
			{
				dt.Stop();
				PatSuchTextBox.PreviewKeyUp += PatSuchTextBox_OnPreviewKeyUp;
			};
			dt.Interval = TimeSpan.FromMilliseconds(1000);
			dt.Start();
			ArztwechselPopup.DataContext = DataContext;

			RestoreWindowPos();
		}
		
		private void VmOnRestoreWindowRequested(object sender, EventArgs e)
		{
			if (WindowState == WindowState.Minimized)
				WindowState = WindowState.Normal;
		}

		private void RestoreWindowPos()
		{
			// Fenstergröße aus Registry lesen:
			string value = RegistryHelper.GetStringValue("WindowPos", null);
			// With no stored value on a screen at least 1200 wide, the size from XAML stays; a
			// virtual screen narrower than 1200 always maximizes, whatever is stored.
			if (string.IsNullOrEmpty(value) && SystemParameters.VirtualScreenWidth >= 1200)
				return;

			if (SystemParameters.VirtualScreenWidth < 1200)
				value = "max";

			if (value == "max")
			{
				WindowState = WindowState.Maximized;
				return;
			}

			try
			{
				string[] vals = value.Split(':');
				if (vals.Length != 4)
					return;

				// Only parts made entirely of digits are accepted, so values such as "-8" or
				// "100.5" leave the window unchanged. An empty part passes this test but makes
				// int.Parse throw, and the catch below swallows that after earlier properties may
				// already have been set.
				if (vals.All(v => v.All(char.IsDigit)))
				{
					Left = int.Parse(vals[0]);
					Top = int.Parse(vals[1]);
					Width = int.Parse(vals[2]);
					Height = int.Parse(vals[3]);

					// Width and Height are clamped to the virtual screen. A window that still
					// reaches past the right or bottom edge is maximized instead, e.g. Left 1500
					// plus Width 800 on a 1920-wide screen.
					if (Width > SystemParameters.VirtualScreenWidth)
						Width = SystemParameters.VirtualScreenWidth;
					if(Height > SystemParameters.VirtualScreenHeight)
						Height = SystemParameters.VirtualScreenHeight;

					if (Left + Width > SystemParameters.VirtualScreenWidth || Top + Height > SystemParameters.VirtualScreenHeight)
						WindowState = WindowState.Maximized;
				}
			}
			catch (Exception)
			{
				// Wert ist bestimmt murks, ignorieren
			}
		}

		private void VmOnBeforeRemoveTab(object sender, EventArgs e)
		{
			// The cast throws if sender is not a ViewModelBase; a tab with no generated container
			// is skipped.
			var item = (ViewModelBase)sender; //item is your ViewModel
										 //Find your TabItem for your ViewModel(item):
			if (MainTabControl.ItemContainerGenerator.ContainerFromItem(item) is TabItem tabItem)
				tabItem.Template = null; // detach ViewModel from the visual Template
		}

		private void VmOnKeyBindingsChanged(object sender, EventArgs e)
		{
			// Without a registered KeyBindingManager, the shortcut texts stay as they are.
			var kbm = ServiceLocator.Get<KeyBindingManager>(false);
			if (kbm == null)
				return;

			void SetShortcut(Popup popup, string menuItem, string actionId)
			{
				// Each named item must exist in the given popup as a FlatMenuItem; every lookup
				// uses the main action group.
				var mi = (FlatMenuItem) LogicalTreeHelper.FindLogicalNode(popup, menuItem);
				var kb = kbm.GetKeyBinding(AppAction.GroupMain.Id, actionId);
				// An action with no binding shows an empty shortcut text.
				mi.ShortcutText = kb == null ? string.Empty : KeyBindingManager.GetKeyName(kb.Key, kb.ModifierKeys);
			}

			SetShortcut(MainMenuPopup, "EinstellungenMenuItem", "einstellungen");
			SetShortcut(MainMenuPopup, "ToDoListeMenuItem", "todoliste");
			SetShortcut(MainMenuPopup, "NeueAbrechnungMenuItem", "neueabrechnung");
			SetShortcut(MainMenuPopup, "AlteAbrechnungenMenuItem", "alteabrechnungen");
			SetShortcut(MainMenuPopup, "AbrechnungsStatistikMenuItem", "statistik");
			SetShortcut(MainMenuPopup, "RuhezeitMenuItem", "ruhezeit");
			SetShortcut(MainMenuPopup, "TageslisteMenuItem", "tagesliste");
			SetShortcut(MainMenuPopup, "HilfeMenuItem", "hilfe");
			SetShortcut(MainMenuPopup, "VerschlüsselungsanleitungMenuItem", "verschlüsselungsanleitung");
			SetShortcut(MainMenuPopup, "BackupMenuItem", "datensicherung");
			SetShortcut(MainMenuPopup, "AbmeldenMenuItem", "abmelden");
			SetShortcut(PatientErfassenPopup, "KarteLesenMenuItem", "paterfassen");
			SetShortcut(PatientErfassenPopup, "KarteManuellMenuItem", "patmanuellerfassen");
		}

		private void VmOnArztwechselCompleted(object sender, EventArgs e)
		{
			ArztwechselPopup.IsOpen = false;
		}

		private void VmOnArztwechselRequested(object sender, EventArgs e)
		{
			ZeigeArztwechselPopup();
			ArztwechselPopup.Focus();
		}

		private void VmOnPatientSuchenRequested(object sender, EventArgs e)
		{
			PatSuchTextBox.Focus();
			PatSuchTextBox.SelectionStart = 0;
			PatSuchTextBox.SelectAll();
		}

		private void ZeigeArztwechselPopup()
		{
			ArztwechselPopup.IsOpen = false;
			// Screen coordinates: the popup's left edge is put 300 units left of the button's
			// right edge, e.g. a button at X 1000 that is 40 wide gives 740; vertically it sits
			// just under the header.
			ArztwechselPopup.HorizontalOffset = ArztwechselButton.PointToScreen(new Point(0, 0)).X - 300 + ArztwechselButton.ActualWidth;
			ArztwechselPopup.VerticalOffset = HeaderBorder.PointToScreen(new Point(0, 0)).Y + HeaderBorder.ActualHeight - 1;
			ArztwechselPopup.IsOpen = true;

			// Focuses the first entry so keyboard navigation starts inside the popup; if no
			// container exists yet, nothing is focused.
			var ic = LogicalTreeHelper.FindLogicalNode(ArztwechselPopup, "ArztwechselItemsControl") as ItemsControl;
			if (ic?.ItemContainerGenerator.ContainerFromIndex(0) is ContentPresenter cp)
				(VisualTreeHelper.GetChild(cp, 0) as FlatMenuItem)?.Focus();
		}
		
		private void ArztwechselButton_OnClick(object sender, RoutedEventArgs e)
		{
			ZeigeArztwechselPopup();
		}

		private void ArztwechselPopup_OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			ArztwechselPopup.IsOpen = false;
		}

		private void MainWindow_OnActivated(object sender, EventArgs e)
		{
			// Clears any effect and the modal overlay that were set while a child view was open.
			Effect = null;
			ModalPanel.Visibility = Visibility.Collapsed;
		}

		private void PatSuchIcon_OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			PatSuchTextBox.Focus();
			vm.PatSuchViewModel.StarteSuche();
			PatientSuchePopup.IsOpen = true;
			e.Handled = true;
		}

		private void PatSuchTextBox_OnPreviewKeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				PatientSuchePopup.IsOpen = false;
			}

			// On Enter the text is copied to the search view model and the search runs; the popup
			// stays closed when SearchNow returns true and reopens when it returns false.
			if (e.Key == Key.Enter)
			{
				vm.PatSuchViewModel.PatSuchText = PatSuchTextBox.Text;
				PatientSuchePopup.IsOpen = !vm.PatSuchViewModel.SearchNow();
			}

			// Down moves focus and selection to the first result while the result popup is open.
			if (e.Key == Key.Down && PatientSuchePopup.IsOpen)
			{
				var listView = LogicalTreeHelper.FindLogicalNode(PatientSuchePopup, "SuchergebnisListView") as ListView;
				if (listView != null && listView.Items.Count > 0)
				{
					var lvi = listView.ItemContainerGenerator.ContainerFromItem(listView.Items[0]) as ListViewItem;
					if (lvi != null)
					{
						lvi.Focus();
						lvi.IsSelected = true;
					}
				}
			}
		}

		private void MainWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Keys pressed with Alt arrive as Key.System, with the real key in SystemKey; the
			// event counts as handled only when the view model reports that it used the key.
			var k = e.Key == Key.System ? e.SystemKey : e.Key;
			e.Handled = vm.HandleKeyPress(k, e.KeyboardDevice.Modifiers);
		}

		private void PatientSuchePopup_OnPreviewKeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				PatSuchTextBox.Focus();
			}
		}

		private void ToggleButton_OnChecked(object sender, RoutedEventArgs e)
		{
			if (sender is not ToggleButton tg)
				return;
			// A null IsChecked counts as false.
			vm.SetTabModus(tg.IsChecked.GetValueOrDefault());
		}

		private void LetztePatientenButton_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			// Marking the event handled stops WPF from opening the button's context menu.
			e.Handled = true;
		}

		/// <summary>
		/// Remember the last header and direction between clicks so a repeated click can reverse
		/// the order.
		/// </summary>
		private GridViewColumnHeader todoLastHeaderClicked;
		private ListSortDirection todoLastDirection;

		/// <summary>
		/// Sorts the to-do tab by the clicked column (in the order of the printed columns); the same
		/// header clicked again after an ascending sort sorts descending.
		/// </summary>
		private void TodoListView_OnHeaderClick(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is not GridViewColumnHeader headerClicked)
				return;
			// Trace: header A is sorted ascending, A again descending, A a third time ascending,
			// then header B ascending.
			var direction = headerClicked == todoLastHeaderClicked && todoLastDirection == ListSortDirection.Ascending
				? ListSortDirection.Descending : ListSortDirection.Ascending;
			var listView = (ListView)sender;
			(listView.DataContext as ToDoListeViewModel)?.Sortiere(((GridView)listView.View).Columns.IndexOf(headerClicked.Column), direction);
			todoLastHeaderClicked = headerClicked;
			todoLastDirection = direction;
		}
	}
}
