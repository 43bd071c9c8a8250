/*
 * Shows a modal message dialog built in code that takes its colors, title bar, text direction and
 * button labels from the current theme and language, and returns the chosen MessageBoxResult like
 * MessageBox.Show. Without a running application it falls back to the system MessageBox. Brushes
 * and button styles are bound by resource key, so they follow the theme dictionary that
 * ThemeService puts in place. Each button's click handler writes the shared result variable and
 * closes the dialog; closing it any other way returns the preset fallback.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ShortcutRemover.App.Compatibility;

namespace ShortcutRemover.App.Services;

/// <summary>
/// Provides a message dialog that follows the active theme.
/// </summary>
public static class ThemedMessageBox
{
    public static MessageBoxResult Show(
        string message,
        string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var app = Application.Current;
        if (app is null)
        {
            return MessageBox.Show(message, caption, buttons, image, defaultResult);
        }

        app.Dispatcher.VerifyAccess();
        // The active window owns the dialog, else the main window; it is attached only when
        // visible, and otherwise the dialog centers on the screen.
        var owner = app.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
                    ?? app.MainWindow;
        // Fallback returned when the dialog is closed without a button: No for YesNo, OK for OK,
        // and Cancel for OKCancel and YesNoCancel.
        var result = buttons switch
        {
            MessageBoxButton.YesNo => MessageBoxResult.No,
            MessageBoxButton.OK => MessageBoxResult.OK,
            _ => MessageBoxResult.Cancel
        };

        var dialog = new Window
        {
            Title = caption,
            Width = 560,
            MaxHeight = FrameworkMath.Max(320, SystemParameters.WorkArea.Height - 80),
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner?.IsVisible == true ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            FlowDirection = LocalizationService.CurrentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        if (owner?.IsVisible == true)
        {
            dialog.Owner = owner;
        }
        dialog.SetResourceReference(Control.ForegroundProperty, "InkBrush");
        dialog.SetResourceReference(Control.BackgroundProperty, "CanvasBrush");
        AutomationProperties.SetName(dialog, caption);
        // The native handle exists only from this event on, so the title bar can be themed here
        // but not earlier.
        dialog.SourceInitialized += (_, _) => ThemeService.ApplyTitleBar(dialog);

        var layout = new Grid { Margin = new Thickness(24) };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        // Warning and Error are aliases of Exclamation and Hand, so they take those branches;
        // Information, Asterisk and Question fall to the default color.
        if (image != MessageBoxImage.None)
        {
            var icon = new TextBlock
            {
                Text = image switch
                {
                    MessageBoxImage.Exclamation => "\uE7BA",
                    MessageBoxImage.Question => "\uE897",
                    MessageBoxImage.Hand => "\uE783",
                    _ => "\uE946"
                },
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 26,
                Margin = new Thickness(0, 2, 16, 0)
            };
            icon.SetResourceReference(
                TextBlock.ForegroundProperty,
                image switch
                {
                    MessageBoxImage.Exclamation => "WarningTextBrush",
                    MessageBoxImage.Hand => "DangerBrush",
                    _ => "TealDarkBrush"
                });
            content.Children.Add(icon);
        }

        var body = new TextBlock
        {
            Text = message,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22
        };
        var scroller = new ScrollViewer
        {
            Content = body,
            MaxHeight = FrameworkMath.Max(160, dialog.MaxHeight - 180),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetColumn(scroller, 1);
        content.Children.Add(scroller);
        layout.Children.Add(content);

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 24, 0, 0)
        };
        Grid.SetRow(buttonPanel, 1);
        layout.Children.Add(buttonPanel);

        var choices = buttons switch
        {
            MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
            MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
            MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
            _ => new[] { MessageBoxResult.OK }
        };
        // A default not among the buttons, such as None or Yes with OK, falls back to the close
        // fallback, so YesNo with no default makes No the default.
        var effectiveDefault = choices.Contains(defaultResult) ? defaultResult : result;
        Button? focusButton = null;
        foreach (var choice in choices)
        {
            var button = new Button
            {
                MinWidth = 84,
                Margin = new Thickness(8, 0, 0, 0),
                Content = LocalizationService.Get($"Dialog{choice}"),
                IsDefault = choice == effectiveDefault,
                IsCancel = choice == MessageBoxResult.Cancel || (choice == MessageBoxResult.No && buttons == MessageBoxButton.YesNo)
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, choice == effectiveDefault ? "PrimaryButton" : "SecondaryButton");
            // Uses the localized label as the accessible name, or the enum name if it gives no
            // text.
            AutomationProperties.SetName(button, FrameworkConvert.ToString(button.Content) ?? choice.ToString());
            button.Click += (_, _) =>
            {
                // Each handler captures its own choice; setting DialogResult ends ShowDialog.
                result = choice;
                dialog.DialogResult = true;
            };
            buttonPanel.Children.Add(button);
            if (button.IsDefault)
            {
                focusButton = button;
            }
        }

        dialog.Content = layout;
        // Focus goes to the default button once the dialog is shown.
        dialog.Loaded += (_, _) => focusButton?.Focus();
        dialog.ShowDialog();
        return result;
    }
}
