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
    Error,

    /// <summary>
    /// Предупреждение.
    /// </summary>
    Warning,

    /// <summary>
    /// Уведомление без типа: общий заголовок и серая рамка.
    /// </summary>
    None,

    // Другие имена тех же типов, которыми пользуются вызывающие.
    WARNING = Warning,
    ERROR = Error,
    MESSAGE = Info,
    Information = Info,
    DarkRed = Error
}
