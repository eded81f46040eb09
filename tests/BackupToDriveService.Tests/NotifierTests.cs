/*
 * Drives EmailNotifier and SmsNotifier against loopback fakes and checks what actually went over
 * the wire. It covers which sends the on-success and on-failure switches let through, how
 * templates are filled and escaped, and how durations are formatted. It also checks how
 * configuration and server errors come back from the test-send methods.
 */
using BackupToDriveService.Core.Models;
using BackupToDriveService.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupToDriveService.Tests;

public class NotifierTests
{
    [Fact]
    public async Task EmailNotifier_SendsTheRenderedReport_ToTheSmtpServer()
    {
        using var smtp = new FakeSmtpServer();
        var settings = new EmailSettingsData { SmtpHost = "127.0.0.1", SmtpPort = smtp.Port, UseSsl = false, FromAddress = "yedek@example.com", ToAddresses = ["bt@example.com"] };
        // Success is on and failure off, so of the two sends below only the success mail reaches
        // the server.
        var notifier = new EmailNotifier(NullLogger<EmailNotifier>.Instance, settings, new NotificationTemplates(), "Muhasebe", notifyOnSuccess: true, notifyOnFailure: false);

        await notifier.SendSuccessEmailAsync(2, TimeSpan.FromSeconds(75), 1536, "C:\\Yok atlandı", CancellationToken.None);
        await notifier.SendFailureEmailAsync(3, new Exception("olmadı"), CancellationToken.None);

        // Each entry in Messages is the raw DATA text; MimeKit parses it so the encoded subject
        // and body can be compared as plain text.
        var message = Assert.Single(smtp.Messages);
        Assert.Contains("bt@example.com", message);
        var mail = MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(message)));
        // A success that took two attempts and reported a skipped path is expected to carry the
        // warning tag in its subject.
        Assert.Equal("[UYARI] [Backup] Muhasebe: Yedekleme başarılı", mail.Subject);
        Assert.Contains("2. denemede", mail.TextBody);
        Assert.Contains("C:\\Yok atlandı", mail.TextBody);

        await notifier.SendSuccessEmailAsync(1, new TimeSpan(1, 5, 0), 1536, null, CancellationToken.None);
        // One hour and five minutes renders as 1:05:00.
        Assert.Contains("Süre       : 1:05:00", MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(smtp.Messages[1]))).TextBody);

        // Default settings have no SmtpHost, so the test send fails and the error names that
        // setting.
        var (ok, error) = await new EmailNotifier(NullLogger<EmailNotifier>.Instance, new EmailSettingsData(), new NotificationTemplates(), "X", true, true).SendTestEmailAsync(CancellationToken.None);
        Assert.False(ok);
        Assert.Contains("SmtpHost", error);
    }

    [Fact]
    public async Task SmsNotifier_PostsTheWebhookTemplate_ToEveryNumber_AndReportsAFailingWebhook()
    {
        using var hook = new LocalHttpServer("ok");
        var settings = new SmsSettings
        {
            Enabled = true,
            Provider = SmsProvider.GenericWebhook,
            WebhookUrl = hook.Url + "sms",
            WebhookBodyTemplate = "to={Phone}&text={Message}",
            WebhookContentType = "application/x-www-form-urlencoded",
            WebhookHeaders = new() { ["X-Api-Key"] = "k" },
            ToPhoneNumbers = ["+905551112233", "+905554445566"]
        };
        // This mirrors the mail case: only failure messages are sent, with one webhook request per
        // number.
        var notifier = new SmsNotifier(NullLogger<SmsNotifier>.Instance, settings, new NotificationTemplates(), "Muhasebe", notifyOnSuccess: false, notifyOnFailure: true);

        await notifier.SendSuccessSmsAsync(TimeSpan.FromSeconds(5), 10, CancellationToken.None);
        await notifier.SendFailureSmsAsync(new Exception("disk"), CancellationToken.None);

        // The success send produced nothing, and the failure send produced one request for each of
        // the two numbers.
        Assert.Equal(2, hook.Requests.Count);
        // Each recorded request is the method and path, a newline, then the body; placeholder
        // values are URL-escaped, so the plus sign of the number becomes %2B.
        Assert.StartsWith("POST /sms\nto=%2B905551112233&text=Muhasebe%3A%20Yedekleme%20BA", hook.Requests[0]);
        Assert.Contains("disk", Uri.UnescapeDataString(hook.Requests[1]));

        // With GET, the filled template goes into the query string instead of the body.
        settings.WebhookMethod = "GET";
        Assert.True((await notifier.SendTestSmsAsync(CancellationToken.None)).Success);
        Assert.StartsWith("GET /sms?to=%2B905551112233&text=BackupToDriveService", hook.Requests[2]);

        await new SmsNotifier(NullLogger<SmsNotifier>.Instance, settings, new NotificationTemplates(), "Muhasebe", true, true).SendSuccessSmsAsync(new TimeSpan(1, 5, 0), 10, CancellationToken.None);
        // Index 4 falls among this second notifier's success requests, whose duration renders as
        // 1:05:00.
        Assert.Contains("(1:05:00, ", Uri.UnescapeDataString(hook.Requests[4]));

        using var refusing = new LocalHttpServer("kota doldu", 500);
        settings.WebhookUrl = refusing.Url;
        var (ok, error) = await notifier.SendTestSmsAsync(CancellationToken.None);
        Assert.False(ok);
        // A 500 reply makes the test send fail with the status code and the response body in the
        // error.
        Assert.Contains("(500): kota doldu", error);
    }
}
