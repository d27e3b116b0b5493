/*
 * Builds a popup window that shows a message with a title, a tinted background and an icon chosen
 * by notification type, and that closes itself after a given number of seconds. The constructor
 * loads the XAML content, then SetupWindow fills the named elements and starts a dispatcher timer
 * whose tick closes the window. Clicking the close image also closes it early, and the timer is
 * stopped again in OnClosed. Double-clicking the message copies it to the clipboard and shows a
 * brief hint.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuaneDex.Notifications.Enums;

namespace QuaneDex.Notifications.Views;

public partial class NotificationWindow
{
    private DispatcherTimer _closeTimer;

    /// <summary>
    /// Инициализирует новое окно уведомления.
    /// </summary>
    /// <param name="title">Заголовок уведомления.</param>
    /// <param name="message">Текст сообщения.</param>
    /// <param name="type">Тип уведомления (Info, Success, Error).</param>
    /// <param name="durationSeconds">Длительность отображения в секундах.</param>
    public NotificationWindow(string title, string message, NotificationType type, int durationSeconds)
    {
        // This must run first, because SetupWindow writes to MessageText, TitleText and the
        // borders, which exist only after the XAML is loaded.
        this.InitializeComponent();
        SetupWindow(title, message, type, durationSeconds);
    }

    private void SetupWindow(string title, string message, NotificationType type, int durationSeconds)
    {
        this.MessageText.Text = message;
        // Warning and None have no key of their own and get the Info icon. Aliases such as ERROR
        // share Error's value, so they take the Error branch.
        string iconKey = type switch
        {
            NotificationType.Info => "NotificationIcon_Info",
            NotificationType.Success => "NotificationIcon_Success",
            NotificationType.Error => "NotificationIcon_Error",
            _ => "NotificationIcon_Info"
        };

        // An empty or whitespace title is replaced by a per-type default. For example, a Warning
        // with title "" falls to the last arm and gets "Уведомление".
        this.TitleText.Text = string.IsNullOrWhiteSpace(title) ? type switch
        {
            NotificationType.Info => "Внимание",
            NotificationType.Success => "Успешно",
            NotificationType.Error => "Ошибка",
            _ => "Уведомление"
        } : title;

        // Устанавливаем белый фон основной рамки
        MainBorder.Background = Brushes.White;

        // Настраиваем цветной бордер
        TintBorder.Background = type switch
        {
            NotificationType.Info => new SolidColorBrush(Color.FromArgb(25, 0, 120, 215)),
            NotificationType.Success => new SolidColorBrush(Color.FromArgb(25, 0, 150, 0)),
            NotificationType.Error => new SolidColorBrush(Color.FromArgb(25, 200, 50, 50)),
            _ => new SolidColorBrush(Color.FromArgb(25, 150, 150, 150))
        };

        // FindResource throws when the key is missing. The type test only skips the assignment
        // when the resource exists but is not a BitmapImage.
        if (this.FindResource(iconKey) is BitmapImage iconImage)
        {
            this.MessageIcon.Source = iconImage;
        }

        // The countdown begins here in the constructor, not when the window is shown. For example,
        // durationSeconds 7 closes the window about 7 seconds after construction.
        _closeTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(durationSeconds)
        };
        _closeTimer.Tick += OnTimerTick;
        _closeTimer.Start();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        CloseWindow();
    }

    private void CloseWindow()
    {
        // The timer is stopped before closing so it cannot tick again during the close.
        _closeTimer?.Stop();
        Close();
    }

    /// <summary>
    /// This runs however the window is closed, including by outside calls to Close, so the timer is
    /// stopped on that path too.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _closeTimer?.Stop();
        base.OnClosed(e);
    }

    private void CloseImage_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a left-button press closes the window; other buttons do nothing.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            CloseWindow();
        }
    }

    private void MessageText_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // An empty message copies nothing and shows no hint.
        if (!string.IsNullOrEmpty(MessageText.Text))
        {
            // The clipboard can be held by another process for a moment. Then nothing is copied
            // and no hint is shown, instead of the error reaching the dispatcher.
            try
            {
                System.Windows.Clipboard.SetText(MessageText.Text);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                return;
            }
            // Показываем подсказку о копировании
            var tt = new System.Windows.Controls.ToolTip
            {
                Content = "Текст скопирован!",
                PlacementTarget = MessageText,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                StaysOpen = false
            };
            MessageText.ToolTip = tt;
            tt.IsOpen = true;
            
            // Через 1.5 секунды убираем подсказку
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            // The hint timer stops itself on its first tick, so the tooltip hides once, 1.5
            // seconds after the copy.
            timer.Tick += (s, _) => { tt.IsOpen = false; timer.Stop(); };
            timer.Start();
        }
    }
}
