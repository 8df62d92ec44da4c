// Stands in for the mail service (an SMTP server or a mail provider) behind Identity's e-mail sender,
// IEmailSender<TUser>: it can't be had here, so each message is written as a file (.eml: To, Subject and
// an HTML body) to a folder, and nothing more is done with it.
using Microsoft.AspNetCore.Identity;

namespace Best.Email;

/// <summary>Identity's messages (confirmation and password reset) written to <paramref name="folder"/>, one file each.</summary>
public sealed class MailFolderSender<TUser>(string folder) : IEmailSender<TUser> where TUser : class
{
    public Task SendConfirmationLinkAsync(TUser user, string email, string confirmationLink) =>
        WriteAsync(email, "Confirm your email", $"Please confirm your account by <a href='{confirmationLink}'>clicking here</a>.");

    public Task SendPasswordResetLinkAsync(TUser user, string email, string resetLink) =>
        WriteAsync(email, "Reset your password", $"Please reset your password by <a href='{resetLink}'>clicking here</a>.");

    public Task SendPasswordResetCodeAsync(TUser user, string email, string resetCode) =>
        WriteAsync(email, "Reset your password", $"Please reset your password using the following code: {resetCode}");

    private async Task WriteAsync(string email, string subject, string htmlBody)
    {
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff} {email}.eml");
        await File.WriteAllTextAsync(file,
            $"To: {email}\r\nSubject: {subject}\r\nContent-Type: text/html; charset=utf-8\r\n\r\n{htmlBody}\r\n");
    }
}
