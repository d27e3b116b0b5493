namespace QuaneDex.Notifications.Enums;

/// <summary>
/// Перечисление типов уведомлений.
/// </summary>
public enum NotificationType
{
    /// <summary>
    /// Информационное уведомление.
    /// </summary>
    Info,

    /// <summary>
    /// Уведомление об успешном завершении.
    /// </summary>
    Success,

    /// <summary>
    /// Уведомление об ошибке.
    /// </summary>
    Error
}
