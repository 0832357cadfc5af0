/*
 * Runs SendEmail against an in-process SMTP server on the loopback address and checks what the
 * server received. Each test starts a server with a self-signed certificate, the recording store
 * and the recording authenticator, calls SendEmail, and then asserts on the recorded messages.
 * xUnit builds a new instance for each test, so every test has its own store, and Dispose cancels
 * the token that stops that test's server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using SmtpServer;
using SmtpServer.ComponentModel;
using Xunit;

namespace CYVATRA.SendEmailApplication.Tests
{
    public class SendEmailTests : IDisposable
    {
        private static readonly X509Certificate2 Certificate = CreateCertificate();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly RecordingMessageStore _store = new RecordingMessageStore();
        private readonly RecordingUserAuthenticator _authenticator = new RecordingUserAuthenticator();

        public void Dispose() => _stop.Cancel();

        private static X509Certificate2 CreateCertificate()
        {
            var request = new CertificateRequest("CN=smtp.gmail.com", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // Exporting to PFX and loading it again yields a certificate whose private key the
            // server's TLS stream can use.
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the operating system choose an unused port, which is read
            // back and released for the server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the in-process server on 127.0.0.1, offering STARTTLS and login.</summary>
        private int StartServer(int port)
        {
#pragma warning disable SYSLIB0014 // SmtpClient's STARTTLS still asks ServicePointManager.
            // This setting is process-wide; comparing with the test certificate makes the client
            // accept this self-signed certificate and no other.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => Certificate.Equals(certificate);
#pragma warning restore SYSLIB0014
            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).AllowUnsecureAuthentication(true).Certificate(Certificate))
                .Build();
            var services = new ServiceProvider();
            services.Add(_store);
            services.Add(_authenticator);
            // StartAsync is not awaited, so the server keeps listening in the background until
            // Dispose cancels the token.
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
            return port;
        }

        [Fact]
        public void SendEmailMessage_DeliversToTheGoodAddressesOfAllLists()
        {
            int port = StartServer(FreePort());

            // Splitting on '*' turns the To list into a good address, a bad one, two blank entries
            // and another good one, and only the good ones are sent; padding around the sender,
            // body and subject is expected to be trimmed, and the Bcc address reaches only the
            // envelope.
            new SendEmail().SendEmailMessage("a@x.example*bad address** *b@y.example", "c@x.example*", "*d@x.example", "127.0.0.1", "  me@x.example ", port, null, false, false, "  Body text \r\n", " Subject line ", null, null, false);

            var message = Assert.Single(_store.Messages);
            // Sorting makes the comparison independent of the order in which the envelope lists
            // the recipients.
            Assert.Equal(new[] { "a@x.example", "b@y.example", "c@x.example", "d@x.example" }, message.Recipients.OrderBy(recipient => recipient));
            Assert.Contains("To: a@x.example, b@y.example\r\n", message.Text);
            Assert.Contains("Cc: c@x.example\r\n", message.Text);
            Assert.DoesNotContain("d@x.example", message.Text);
            Assert.Contains("From: \"me@x.example\" <me@x.example>\r\n", message.Text);
            Assert.Contains("Subject: Subject line\r\n", message.Text);
            Assert.Contains("Content-Type: text/plain", message.Text);
            Assert.Contains("\r\n\r\nBody text\r\n", message.Text);
            Assert.False(message.Secure);
            Assert.False(message.LoggedIn);
        }

        [Fact]
        public void SendEmailMessage_SendsHtmlAndExistingAttachmentsOnly()
        {
            int port = StartServer(FreePort());
            string attachment = Path.GetTempFileName();
            File.WriteAllText(attachment, "attached content");
            try
            {
                // The attachment list names one existing temp file and one file that does not
                // exist, and the final true selects an HTML body.
                new SendEmail().SendEmailMessage("a@x.example", null, null, "127.0.0.1", "me@x.example", port, attachment + "*" + attachment + ".missing", false, false, "<b>Hi</b>", "Html", null, null, true);
            }
            finally
            {
                File.Delete(attachment);
            }

            var message = Assert.Single(_store.Messages);
            Assert.Contains("Content-Type: text/html", message.Text);
            Assert.DoesNotContain("text/plain", message.Text);
            Assert.Contains("<b>Hi</b>", message.Text);
            Assert.Contains(Path.GetFileName(attachment), message.Text);
            // The attachment travels base64 encoded, so its content is checked in that form.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("attached content")), message.Text);
            Assert.DoesNotContain(".missing", message.Text);
        }

        [Fact]
        public void SendEmailMessage_SwallowsEveryFailure()
        {
            int port = StartServer(FreePort());
            var sendEmail = new SendEmail();

            // Every address here is invalid, so nothing is sent, and the call must return without
            // throwing.
            sendEmail.SendEmailMessage("bad address*also bad", null, null, "127.0.0.1", "me@x.example", port, null, false, false, "Body", "Subject", null, null, false);
            // A freshly released port has no listener, so the connection fails, and that failure
            // must not escape either.
            sendEmail.SendEmailMessage("a@x.example", null, null, "127.0.0.1", "me@x.example", FreePort(), null, false, false, "Body", "Subject", null, null, false);

            Assert.Empty(_store.Messages);
        }

        [Fact]
        public void CreateMail_SendsTheSampleOverStartTlsWithLogin()
        {
            // CreateMail takes no port, so the server listens on the standard SMTP port 25.
            StartServer(25);

            new SendEmail().CreateMail();

            var message = Assert.Single(_store.Messages);
            // The sample lists the same two addresses three times, and the envelope keeps all six
            // in order.
            Assert.Equal(new[] { "user1@mail.example", "user2@mail.example", "user1@mail.example", "user2@mail.example", "user1@mail.example", "user2@mail.example" }, message.Recipients);
            Assert.Contains("From: \"sender@mail.example\" <sender@mail.example>\r\n", message.Text);
            Assert.Contains("Subject: Hello\r\n", message.Text);
            Assert.Contains("\r\n\r\nHi\r\n", message.Text);
            // TLS and a login show that the sample sends STARTTLS and then authenticates as the
            // sender address.
            Assert.True(message.Secure);
            Assert.True(message.LoggedIn);
            Assert.Equal("sender@mail.example", _authenticator.User);
            Assert.Equal("<PASSWORD>", _authenticator.Password);
        }
    }
}
