/*
 * Collects a user's contact address and message, checks the message through the model, then has
 * the model compose a body and either send it directly or open a webmail client with it; the
 * Telegram command skips both checking and composing. Every failure is reported as a title and
 * text pair through OnErrorMessage, and the HasErrors and HasSuccessfulAction flags are left for
 * the caller to read once the window is gone. Only the direct send raises CloseRequest on success;
 * each webmail and Telegram command leaves the window open.
 */
using System;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoVex.Minor.Models;

namespace BrivoVex.Minor.ViewModels;

public partial class FeedBack_ViewModel : ObservableObject
{
    // =========================================================
    // EVENTS
    // =========================================================

    /// <summary>
    /// Событие для закрытия окна.
    /// </summary>
    public event EventHandler? CloseRequest;
    
    /// <summary>
    /// Событие для передачи сообщения об ошибке.
    /// </summary>
    public event Action<string, string>? OnErrorMessage;

    // =========================================================
    // FIELDS
    // =========================================================

    private readonly FeedBack_Model _feedbackModel;

    // email для обратной связи
    private const string SupportEmail = "feedback.one@mail.example;feedback.two@mail.example;feedback.three@mail.example";
    /// <summary>
    /// The same subject and recipient string go unchanged to LaunchButton, OpenGmail, OpenMailru
    /// and OpenYandex, so the model receives identical headers whichever route is chosen.
    /// </summary>
    private const string EmailSubject = "SYNONIX: Обратная связь";
    
    /// <summary>
    /// Bound to the generated UserEmail property; it is never validated here and goes into
    /// ComposeEmailBody as typed, even when empty.
    /// </summary>
    [ObservableProperty]
    private string userEmail = string.Empty;

    [ObservableProperty]
    private string message = string.Empty;

    // =========================================================
    // CONSTRUCTORS
    // =========================================================

    /// <summary>
    /// Конструктор ViewModel обратной связи.
    /// </summary>
    /// <param name="feedbackModel">Модель обратной связи.</param>
    public FeedBack_ViewModel(FeedBack_Model feedbackModel)
    {
        _feedbackModel = feedbackModel ?? throw new ArgumentNullException(nameof(feedbackModel));
    }

    // =========================================================
    // PROPERTIES
    // =========================================================
    
    /// <summary>
    /// Указывает, произошла ли ошибка при работе команды.
    /// </summary>
    public bool HasErrors { get; private set; }

    /// <summary>
    /// Указывает, были ли успешно запущены какие-либо действия.
    /// </summary>
    public bool HasSuccessfulAction { get; private set; }

    // =========================================================
    // COMMANDS
    // =========================================================

    // =========================================================
    // Обратная связь
    [RelayCommand]
    private void LaunchButton()
    {
        // Only Message is checked, and the check sits outside the try block, so a rejected message
        // shows a prompt but does not set HasErrors.
        if (!_feedbackModel.ValidateFeedback(Message))
        {
            OnErrorMessage?.Invoke("Обратная связь", "Пожалуйста, введите сообщение.");
            return;
        }

        try
        {
            var body = _feedbackModel.ComposeEmailBody(UserEmail, Message);
            // If sending throws, HasSuccessfulAction is not set and the window stays open, letting
            // the user correct the input and retry.
            _feedbackModel.SendFeedbackEmail(SupportEmail, EmailSubject, body);
            // Set before RaiseCloseRequest so that any CloseRequest handler, or code reading the
            // view model after closing, already sees the success.
            HasSuccessfulAction = true;
            RaiseCloseRequest();
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException text is shown as is; any other exception goes to the
            // next handler, which prefixes its text with "Неожиданная ошибка: ".
            HasErrors = true;
            OnErrorMessage?.Invoke("Ошибка", ex.Message);
        }
        catch (Exception ex)
        {
            // Neither flag is cleared by any command, so a failed attempt followed by a successful
            // one leaves both HasErrors and HasSuccessfulAction true.
            HasErrors = true;
            OnErrorMessage?.Invoke("Ошибка", "Неожиданная ошибка: " + ex.Message);
        }
    }

    // ========================================================
    // Webmail: команды для отдельного открытия почтовых клиентов
    // ========================================================

    [RelayCommand]
    private void OpenGmail()
    {
        if (!_feedbackModel.ValidateFeedback(Message))
        {
            OnErrorMessage?.Invoke("Обратная связь", "Пожалуйста, введите сообщение.");
            return;
        }

        try
        {
            var body = _feedbackModel.ComposeEmailBody(UserEmail, Message);
            _feedbackModel.OpenGmail(SupportEmail, EmailSubject, body);
            // Unlike LaunchButton, no close is raised here, so after one webmail client opens the
            // user can still pick another.
            HasSuccessfulAction = true;
        }
        catch (InvalidOperationException ex)
        {
            HasErrors = true;
            OnErrorMessage?.Invoke("Ошибка", ex.Message);
        }
        catch (Exception ex)
        {
            HasErrors = true;
            OnErrorMessage?.Invoke("Ошибка", "Неожиданная ошибка: " + ex.Message);
        }
    }

    [RelayCommand]
    private void OpenMailru()
    {
        if (!_feedbackModel.ValidateFeedback(Message))
        {
            OnErrorMessage?.Invoke("Обратная связь", "Пожалуйста, введите сообщение.");
            return;
        }

        try
        {
            var body = _feedbackModel.ComposeEmailBody(UserEmail, Message);
            _feedbackModel.OpenMailru(SupportEmail, EmailSubject, body);
            HasSuccessfulAction = true;
        }
        catch (InvalidOperationException ex)
        {
            HasErrors = true;
            OnErrorMessage?.Invoke("Ошибка", ex.Message);
        }
        catch (Exception ex)
        {
            HasErrors = true;
            OnErrorMessage?.Invoke("Ошибка", "Неожиданная ошибка: " + ex.Message);
        }
    }

    [RelayCommand]
    private void OpenYandex()
    {
        if (!_feedbackModel.ValidateFeedback(Message))
        {
            OnErrorMessage?.Invoke("Обратная связь", "Пожалуйста, введите сообщение.");
            return;
        }

        try
        {
            var body = _feedbackModel.ComposeEmailBody(UserEmail, Message);
            _feedbackModel.OpenYandex(SupportEmail, EmailSubject, body);
            HasSuccessfulAction = true;
        }
        catch (InvalidOperationException ex)
        {
            HasErrors = true;
            OnErrorMessage?.Invoke("Ошибка", ex.Message);
        }
        catch (Exception ex)
        {
            HasErrors = true;
            OnErrorMessage?.Invoke("Ошибка", "Неожиданная ошибка: " + ex.Message);
        }
    }

    [RelayCommand]
    private void OpenTelegram()
    {
        try
        {
            // Needs no message or body: the model call takes no arguments, so it works even with
            // an empty form.
            _feedbackModel.OpenTelegram();
            HasSuccessfulAction = true;
        }
        catch (InvalidOperationException ex)
        {
            HasErrors = true;
            OnErrorMessage?.Invoke("Ошибка", ex.Message);
        }
        catch (Exception ex)
        {
            HasErrors = true;
            OnErrorMessage?.Invoke("Ошибка", "Неожиданная ошибка: " + ex.Message);
        }
    }

    #region Common methods

    /// <summary>
    /// Закрывает окно.
    /// </summary>
    [RelayCommand]
    private void RaiseCloseRequest()
    {
        // With no subscriber attached the invocation does nothing and the window stays open.
        CloseRequest?.Invoke(this, EventArgs.Empty);
    }

    #endregion
}
