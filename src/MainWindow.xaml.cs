/*
 * Runs a WPF window that sets up and controls an RTP audio receiver. The constructor loads saved
 * settings into the controls, and a 100 ms timer copies the active receiver's snapshot into the
 * status text and meters. ToggleListen checks the inputs, creates a receiver with the chosen
 * device's Open method, and saves the settings only after that succeeds. Stop clears the receiver
 * field before awaiting disposal, while the stopping flag locks the controls. Closing is cancelled
 * while listening, the receiver is stopped, and then the window closes again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Galvonix.RtpPlay;

public partial class MainWindow : Window
{
	/// <summary>
	/// If loading throws, defaults are used and the error is shown. The settings are changed and
	/// saved only after a receiver starts.
	/// </summary>
	private readonly PlayerSettings settings;
	private readonly Licence licence = new();
	/// <summary>
	/// Runs on the UI thread and is stopped only when the window actually closes.
	/// </summary>
	private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
	/// <summary>
	/// Set only while listening; UpdateActions, UpdateReceiver and CloseRequested all check it.
	/// </summary>
	private RtpReceiver? receiver;
	/// <summary>
	/// True while a receiver is being disposed, which blocks starting and closing.
	/// </summary>
	private bool stopping;
	/// <summary>
	/// Set once a close has been held back to stop the receiver, so the later Close call passes
	/// straight through.
	/// </summary>
	private bool closing;

	public MainWindow()
	{
		InitializeComponent();
		string? settingsError = null;
		try { settings = PlayerSettings.Load(); }
		catch (Exception ex) { settings = new PlayerSettings(); settingsError = "Saved settings could not be read. " + ex.Message; }
		Port.Text = settings.Port.ToString(CultureInfo.InvariantCulture);
		Payload.Text = settings.DynamicPayload.ToString(CultureInfo.InvariantCulture);
		// Any saved rate other than 44100 selects the second entry, which ToggleListen reads as
		// 48000.
		Rates.SelectedIndex = settings.DynamicRate == 44100 ? 0 : 1;
		// The channel count maps to index minus one, so 2 selects index 1; ToggleListen adds the
		// one back.
		Channels.SelectedIndex = settings.DynamicChannels - 1;
		RefreshDevices();
		// RefreshDevices writes Detail in every branch, so the settings error is shown after it.
		if (settingsError is not null) Detail.Text = settingsError;
		UpdateLicence();
		timer.Tick += (_, _) => UpdateReceiver();
		timer.Start();
		Closing += CloseRequested;
	}

	private void Refresh(object sender, RoutedEventArgs args) => RefreshDevices();

	private void RefreshDevices()
	{
		try
		{
			// Keeps the current choice across a refresh, or the saved device id on first load.
			var selected = Devices.SelectedValue as string ?? settings.DeviceId;
			var list = PlaybackDevice.List();
			Devices.ItemsSource = list;
			// If that id is not in the new list, SelectedItem stays null and the message below
			// reports it.
			Devices.SelectedValue = selected;
			// The first device is picked automatically only when there is neither a current nor a
			// saved choice.
			if (selected is null && list.Count > 0) Devices.SelectedIndex = 0;
			if (Devices.SelectedItem is null)
				Detail.Text = selected is null ? "No playback device is available." : "The saved playback device is unavailable. Select another device or reconnect it.";
			else if (receiver is null)
				Detail.Text = "Select a playback device and start listening.";
		}
		catch (Exception ex) { Detail.Text = "Playback devices could not be listed. " + ex.Message; }
	}

	private async void ToggleListen(object sender, RoutedEventArgs args)
	{
		// The button toggles, so while a receiver exists the click stops it instead.
		if (receiver is not null) { await Stop(); return; }
		// Ignored while an earlier receiver is still being disposed or when no licence holder is
		// set.
		if (stopping || licence.Holder is null) return;
		if (Devices.SelectedItem is not PlaybackDevice device) { Detail.Text = "Select an available playback device."; return; }
		// Surrounding spaces are trimmed, so " 5004 " passes, but "+5004" fails because
		// NumberStyles.None allows no sign.
		if (!ReadNumber(Port.Text, 1, 65535, out var port) || !ReadNumber(Payload.Text, 96, 127, out var payload))
		{ Detail.Text = "Use a UDP port from 1 to 65535 and a dynamic payload type from 96 to 127."; return; }
		var format = new AudioFormat(Rates.SelectedIndex == 0 ? 44100 : 48000, Channels.SelectedIndex + 1);
		// If construction throws, receiver stays null and nothing is saved.
		try { receiver = new RtpReceiver(port, payload, format, device.Open); }
		catch (Exception ex) { State.Text = "Could not listen"; Detail.Text = $"UDP port {port}: {ex.Message}"; return; }
		settings.Port = port; settings.DeviceId = device.Id; settings.DynamicPayload = payload;
		settings.DynamicRate = format.Rate; settings.DynamicChannels = format.Channels;
		// Locks the controls and fills the status now instead of waiting for the next tick.
		UpdateActions(); UpdateReceiver();
		// A save failure only shows a warning, and the receiver keeps running.
		try { settings.Save(); }
		catch (Exception ex) { MessageBox.Show(this, ex.Message, "Settings could not be saved"); }
	}

	private static bool ReadNumber(string text, int minimum, int maximum, out int number)
		=> int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number) && number >= minimum && number <= maximum;

	private void UpdateActions()
	{
		// The settings controls are editable only when idle. The listen button stays enabled while
		// running so it can stop, but not during a stop or without a licence.
		var editable = receiver is null && !stopping;
		Devices.IsEnabled = RefreshButton.IsEnabled = Port.IsEnabled = Payload.IsEnabled = Rates.IsEnabled = Channels.IsEnabled = editable;
		ListenButton.IsEnabled = !stopping && licence.Holder is not null;
		ListenButton.Content = receiver is null ? "Start listening" : "Stop listening";
	}

	private void UpdateReceiver()
	{
		if (receiver is null) return;
		var status = receiver.Snapshot();
		State.Text = $"{status.State} · UDP {receiver.Port}";
		Detail.Text = status.Detail;
		Format.Text = status.Format?.ToString() ?? "";
		Counters.Text = $"Received {status.Received:N0}  ·  Ignored {status.Ignored:N0}  ·  Late {status.Late:N0}  ·  Duplicates {status.Duplicate:N0}  ·  Missing audio frames {status.MissingFrames:N0}";
		// With no format yet, the null comparison is false, so the meters show stereo until audio
		// arrives.
		var mono = status.Format?.Channels == 1;
		MeterHeading.Text = mono ? "Mono playback" : "Stereo playback";
		Meters.Update(status.Left, status.Right, mono);
	}

	private async Task Stop()
	{
		if (receiver is null) return;
		var active = receiver;
		// Cleared before the await, so timer ticks skip the receiver being disposed and a second
		// click cannot stop it twice.
		receiver = null;
		stopping = true;
		UpdateActions();
		try { await active.DisposeAsync(); State.Text = "Stopped"; Detail.Text = "Select Start listening to wait for RTP audio."; }
		catch (Exception ex) { State.Text = "Playback stopped"; Detail.Text = ex.Message; }
		finally
		{
			// Runs whether or not disposal threw, so the meters are reset and the controls
			// unlocked in both cases.
			stopping = false; Format.Text = ""; Meters.Update(0, 0, false); Meters.Reset();
			MeterHeading.Text = "Stereo playback";
			UpdateActions();
		}
	}

	private void UpdateLicence()
	{
		LicenceStatus.Text = licence.Holder is null
			? "Import a Galvonix RTP Play licence from Help → Licence to start listening."
			: "Licensed to " + licence.Holder;
		UpdateActions();
	}

	private void ShowLicence(object sender, RoutedEventArgs args)
	{
		var import = new Button { Content = "Import licence file" };
		var remove = new Button { Content = "Remove licence", IsEnabled = licence.Holder is not null };
		var dialog = Dialog("Licence", out var panel, import, remove);
		panel.Children.Add(new TextBlock { Text = "galvonix-rtp-play-1", FontWeight = FontWeights.SemiBold });
		panel.Children.Add(new TextBlock { Text = LicenceStatus.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
		import.Click += (_, _) =>
		{
			var file = new Microsoft.Win32.OpenFileDialog { Filter = "Galvonix licence (*.lic)|*.lic", CheckFileExists = true };
			if (file.ShowDialog(dialog) != true) return;
			// The dialog closes only after a successful import, and an error leaves it open for
			// another try.
			try { licence.Import(file.FileName); UpdateLicence(); dialog.Close(); }
			catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Licence could not be imported"); }
		};
		remove.Click += async (_, _) =>
		{
			if (MessageBox.Show(dialog, "Remove the local licence and stop listening?", "Remove licence", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
				return;
			// Listening is stopped as well, because starting again requires a licence holder.
			try { licence.Remove(); await Stop(); UpdateLicence(); dialog.Close(); }
			catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Licence could not be removed"); }
		};
		dialog.ShowDialog();
	}

	private void About(object sender, RoutedEventArgs args)
	{
		var about = Dialog("About Galvonix RTP Play", out var panel);
		panel.Children.Add(new Image
		{
			Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Galvonix-RTP-P.png")),
			Width = 64, Height = 64,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Left
		});
		// Shows three version parts, such as 1.2.0; with no version the text is just "Version ".
		panel.Children.Add(new TextBlock { Text = "Version " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3), Margin = new Thickness(0, 7, 0, 7) });
		panel.Children.Add(new TextBlock { Text = "Receives RTP L16 audio over UDP and plays it through a Windows playback device.", TextWrapping = TextWrapping.Wrap });
		var link = new Hyperlink(new Run("www.galvonix.example")) { NavigateUri = new Uri("https://www.galvonix.example/") };
		// Shell execute hands the address to the system's default handler.
		link.RequestNavigate += (_, request) => Process.Start(new ProcessStartInfo(request.Uri.AbsoluteUri) { UseShellExecute = true });
		panel.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 12, 0, 0) });
		about.ShowDialog();
	}

	private Window Dialog(string title, out StackPanel panel, params Button[] actions)
	{
		panel = new StackPanel();
		var close = new Button { Content = "Close", MinWidth = 88, IsCancel = true };
		Panel footer;
		// With no extra actions, Close sits alone on the right. Otherwise all buttons share equal
		// columns, so two actions give three columns.
		if (actions.Length == 0)
		{
			var dock = new DockPanel { Margin = new Thickness(0, 20, 0, 0), LastChildFill = false };
			DockPanel.SetDock(close, Dock.Right);
			dock.Children.Add(close);
			footer = dock;
		}
		else
		{
			// The negative side margin cancels the 4-unit margins of the outer buttons, so the row
			// lines up with the content edges.
			var grid = new UniformGrid { Rows = 1, Columns = actions.Length + 1, Margin = new Thickness(-4, 20, -4, 0) };
			foreach (var button in actions.Append(close))
			{
				button.Margin = new Thickness(4, 0, 4, 0);
				grid.Children.Add(button);
			}
			footer = grid;
		}
		var content = new DockPanel { Margin = new Thickness(22), LastChildFill = true };
		// The footer is added before the panel so LastChildFill gives the remaining space to the
		// panel.
		DockPanel.SetDock(footer, Dock.Bottom); content.Children.Add(footer); content.Children.Add(panel);
		var window = new Window
		{
			Owner = this,
			Title = title,
			Width = actions.Length == 0 ? 450 : 520,
			SizeToContent = SizeToContent.Height,
			ResizeMode = ResizeMode.NoResize,
			ShowInTaskbar = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			FontSize = FontSize, FontFamily = FontFamily, Foreground = Foreground, Icon = Icon,
			Background = new SolidColorBrush(Color.FromRgb(248, 250, 253)),
			Content = content
		};
		// Copies this window's implicit Button style, so the dialog's buttons look like the main
		// window's.
		window.Resources[typeof(Button)] = FindResource(typeof(Button));
		return window;
	}

	private void Exit(object sender, RoutedEventArgs args) => Close();

	private async void CloseRequested(object? sender, CancelEventArgs args)
	{
		if (closing) return;
		// A close during a stop is refused, and the user has to close again afterwards.
		if (stopping) { args.Cancel = true; return; }
		if (receiver is null) { timer.Stop(); return; }
		// Holds back this close until Stop finishes, then calls Close again, which the closing
		// flag lets through.
		args.Cancel = true;
		closing = true;
		await Stop();
		timer.Stop();
		Close();
	}
}
