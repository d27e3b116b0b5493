using System.Collections.Generic;
using System.Windows;
using QuaneDex.Notifications.Enums;
using QuaneDex.Notifications.Views;

namespace QuaneDex.Notifications;

/// <summary>
/// Менеджер для управления и отображения всплывающих уведомлений.
/// </summary>
public static class NotificationManager
{
    /// <summary>
    /// Open notifications in the order they were shown; index 0 is the oldest and ends up highest
    /// on screen.
    /// </summary>
    private static readonly List<NotificationWindow> _activeNotifications = new();

    // Словарь для хранения длительности по умолчанию для каждого типа уведомления
    private static readonly Dictionary<NotificationType, int> _defaultDurations = new()
    {
        { NotificationType.Info, 5 },
        { NotificationType.Success, 5 },
        { NotificationType.Error, 10 },
        { NotificationType.Warning, 7 },
        { NotificationType.None, 5 }
    };

    /// <summary>
    /// Показывает уведомление с заданными параметрами.
    /// </summary>
    /// <param name="title">Заголовок уведомления.</param>
    /// <param name="message">Текст сообщения.</param>
    /// <param name="type">Тип уведомления (Info, Success, Error). Определяет внешний вид.</param>
    /// <param name="durationSeconds">Необязательная длительность показа в секундах. Если не указана, используется длительность по умолчанию для данного типа.</param>
    public static void Show(string title, string message, NotificationType type = NotificationType.Info, int? durationSeconds = null)
    {
        // Any failure while building or showing the window falls back to a Revit dialog that still
        // carries the message text.
        try
        {
            // Определяем длительность, используемую для этого конкретного уведомления
            // Приоритет у переданного параметра durationSeconds,
            // если он null, используем значение по умолчанию для типа уведомления.
            int duration = durationSeconds ?? _defaultDurations[type];

            // A duration of zero or less is passed through unchecked; only SetDefaultDuration
            // rejects it.
            var notification = new NotificationWindow(title, message, type, duration); // Передаем duration в NotificationWindow

            // Closing, by timer or by hand, removes the window from the stack and restacks the
            // rest.
            notification.Closed += (sender, _) => RemoveNotification(notification);
            // Positions wait for Loaded because ActualHeight is only known once SizeToContent has
            // measured the window.
            notification.Loaded += (_, __) => UpdateNotificationPositions();

            // Added before Show so the Loaded handler already finds this window in the list.
            _activeNotifications.Add(notification);
            notification.Show();
        }
        catch (System.Exception ex)
        {
            Autodesk.Revit.UI.TaskDialog.Show("Ошибка уведомления", $"Не удалось показать уведомление: {ex.Message}\n\nСообщение: {message}");
        }
    }

    /// <summary>
    /// (Опционально) Позволяет переопределить длительность по умолчанию для определенного типа уведомлений.
    /// </summary>
    /// <param name="type">Тип уведомления.</param>
    /// <param name="durationSeconds">Новая длительность по умолчанию в секундах.</param>
    public static void SetDefaultDuration(NotificationType type, int durationSeconds)
    {
        // Zero or negative values are rejected so a type's default can never make the close timer
        // invalid.
        if (durationSeconds <= 0)
        {
            throw new System.ArgumentException("Duration must be positive.", nameof(durationSeconds));
        }
        _defaultDurations[type] = durationSeconds;
    }

    private static void RemoveNotification(NotificationWindow notification)
    {
        _activeNotifications.Remove(notification);
        UpdateNotificationPositions();
    }

    private static void UpdateNotificationPositions()
    {
        Rect workingArea = SystemParameters.WorkArea;
        double bottomOffset = 20;

        // Walks newest to oldest so the newest sits at the bottom. With heights 80 and 60 and the
        // 60 newest, offsets are 20 and then 20 + 60 + 10 = 90.
        for (int i = _activeNotifications.Count - 1; i >= 0; i--)
        {
            NotificationWindow window = _activeNotifications[i];
            // Uses Width, fixed at 300 in XAML, with a 20-pixel right margin.
            window.Left = workingArea.Right - window.Width - 20;
            window.Top = workingArea.Bottom - bottomOffset - window.ActualHeight;

            bottomOffset += window.ActualHeight + 10;
        }
    }
}
