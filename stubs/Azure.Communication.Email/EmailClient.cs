// Stand-in for the Azure.Communication.Email SDK, which is not served here. It holds only the
// members that Qualetro's AzureCommunicationEmailService calls: EmailClient(endpoint, credential),
// EmailClient.SendAsync(WaitUntil, EmailMessage, CancellationToken), EmailMessage, EmailContent and
// EmailSendOperation.Id. Nothing is sent over the network: each message is checked the way the
// service checks it (sender, recipient, subject, body), a rejected one throws RequestFailedException
// with status 400 as the SDK does, and an accepted one is recorded in the process-wide Outbox under a
// new operation id.
using System.Collections.Concurrent;
using System.Net.Mail;
using Azure.Core;

namespace Azure.Communication.Email;

/// <summary>Client of the e-mail service: records messages locally instead of sending them.</summary>
public class EmailClient
{
    private static readonly ConcurrentQueue<RecordedEmail> RecordedOutbox = new();

    /// <summary>Every message accepted by any client of this process, oldest first.</summary>
    public static IReadOnlyCollection<RecordedEmail> Outbox => RecordedOutbox;

    /// <summary>The service endpoint the client was built for.</summary>
    public Uri Endpoint { get; }

    public EmailClient(Uri endpoint, TokenCredential credential)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(credential);
        Endpoint = endpoint;
    }

    /// <summary>
    /// Checks the message and records it. The operation is complete at once with status
    /// Succeeded, whatever <paramref name="wait"/> asks.
    /// </summary>
    public virtual Task<EmailSendOperation> SendAsync(WaitUntil wait, EmailMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        cancellationToken.ThrowIfCancellationRequested();

        if (!IsAddress(message.SenderAddress))
            throw Invalid("InvalidSenderAddress", $"Sender address '{message.SenderAddress}' is not a valid e-mail address.");
        if (message.Recipients.Count == 0 || message.Recipients.Any(r => !IsAddress(r)))
            throw Invalid("InvalidRecipientAddress", "Each recipient must be a valid e-mail address.");
        if (string.IsNullOrWhiteSpace(message.Content.Subject))
            throw Invalid("EmptySubject", "The subject is required.");
        if (string.IsNullOrEmpty(message.Content.Html) && string.IsNullOrEmpty(message.Content.PlainText))
            throw Invalid("EmptyContent", "An HTML or a plain-text body is required.");

        var operation = new EmailSendOperation(Guid.NewGuid().ToString());
        RecordedOutbox.Enqueue(new RecordedEmail(
            operation.Id,
            Endpoint,
            message.SenderAddress,
            message.Recipients.ToArray(),
            message.Content.Subject,
            message.Content.Html,
            message.Content.PlainText,
            new Dictionary<string, string>(message.Headers),
            DateTimeOffset.UtcNow));
        return Task.FromResult(operation);
    }

    private static bool IsAddress(string? value)
        => !string.IsNullOrWhiteSpace(value) && MailAddress.TryCreate(value, out var parsed) && parsed.Address == value.Trim();

    private static RequestFailedException Invalid(string code, string message)
        => new(400, message, code, null);
}

/// <summary>A message accepted by the stand-in.</summary>
public sealed record RecordedEmail(
    string OperationId,
    Uri Endpoint,
    string SenderAddress,
    IReadOnlyList<string> Recipients,
    string Subject,
    string? Html,
    string? PlainText,
    IReadOnlyDictionary<string, string> Headers,
    DateTimeOffset AcceptedAt);

/// <summary>An e-mail to send.</summary>
public class EmailMessage
{
    public EmailMessage(string senderAddress, string recipientAddress, EmailContent content)
    {
        SenderAddress = senderAddress;
        Recipients = new List<string> { recipientAddress };
        Content = content ?? throw new ArgumentNullException(nameof(content));
    }

    public string SenderAddress { get; }

    /// <summary>The "To" addresses.</summary>
    public IList<string> Recipients { get; }

    public EmailContent Content { get; }

    /// <summary>Custom headers; adding a key twice throws, as in the SDK.</summary>
    public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
}

/// <summary>Subject and bodies of a message.</summary>
public class EmailContent
{
    public EmailContent(string subject)
    {
        Subject = subject;
    }

    public string Subject { get; }
    public string? Html { get; set; }
    public string? PlainText { get; set; }
}

/// <summary>The long-running send operation; the stand-in completes it at once.</summary>
public class EmailSendOperation
{
    public EmailSendOperation(string id)
    {
        Id = id;
    }

    /// <summary>The operation id (the message id of the service).</summary>
    public string Id { get; }

    public bool HasCompleted => true;
}
