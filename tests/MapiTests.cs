/*
 * Runs MAPI against a stub library that writes each received message as text to the file named by
 * MAPI_OUTBOX. Each test points that variable at a new temp file, sends, and then compares the
 * whole outbox text or the error message.
 */
using System;
using System.IO;
using SendEmailHelper;
using Xunit;

// MAPI32.DLL to tu stubs/mapi32: zapisuje otrzymaną wiadomość do pliku MAPI_OUTBOX
public class MapiTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates the files, so both attachments exist on disk.
    /// </summary>
    private readonly string outbox = Path.GetTempFileName();
    private readonly string first = Path.GetTempFileName();
    private readonly string second = Path.GetTempFileName();

    public MapiTests()
    {
        // The variable is process-wide and is read by the stub at send time.
        Environment.SetEnvironmentVariable("MAPI_OUTBOX", outbox);
    }

    public void Dispose()
    {
        File.Delete(outbox);
        File.Delete(first);
        File.Delete(second);
    }

    [Fact]
    public void SendMailPopupHandsTheMessageToTheMailProgram()
    {
        var mapi = new MAPI();
        mapi.AddAttachment(first);
        mapi.AddAttachment(second);
        mapi.AddRecipientTo("ksiegowosc@example.com");

        mapi.SendMailPopup("JPK_V7M za listopad", "W załączeniu pliki JPK.");

        // Flags 9 is 1 | 8, and attachments appear in the order they were added.
        Assert.Equal("Flags: 9\nTo (1): ksiegowosc@example.com <SMTP:ksiegowosc@example.com>\nSubject: JPK_V7M za listopad\n" +
            "Attachment: " + first + "\nAttachment: " + second + "\n\nW załączeniu pliki JPK.", File.ReadAllText(outbox));
    }

    [Fact]
    public void MissingAttachmentEndsInException()
    {
        var mapi = new MAPI();
        mapi.AddAttachment(first + ".brak");
        mapi.AddRecipientTo("ksiegowosc@example.com");

        Exception error = Assert.Throws<Exception>(() => mapi.SendMailPopup("JPK", "JPK"));

        // The stub answers 11 for an attachment path that does not exist, and SendMailPopup puts
        // that code at the end of the message.
        Assert.EndsWith(" 11", error.Message);
    }
}
