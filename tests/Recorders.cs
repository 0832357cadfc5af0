/*
 * Provides the test SMTP server's storage and login hooks. The store records every delivered
 * message with its envelope recipients and session state, and the authenticator accepts any
 * credentials while remembering the last pair, so tests can assert on both afterwards.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace CYVATRA.SendEmailApplication.Tests
{
    /// <summary>One message as the test server received it.</summary>
    public record ReceivedMessage(string Text, List<string> Recipients, bool Secure, bool LoggedIn);

    /// <summary>Keeps each message that the test server receives.</summary>
    public class RecordingMessageStore : MessageStore
    {
        public List<ReceivedMessage> Messages { get; } = new List<ReceivedMessage>();

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // Sessions may run concurrently on the server, so additions to the shared list are
            // serialized on the list itself.
            lock (Messages)
            {
                // Recipients come from the envelope, not the headers, so Bcc addresses appear here
                // even though they are absent from Text.
                Messages.Add(new ReceivedMessage(Encoding.UTF8.GetString(buffer.ToArray()), transaction.To.Select(mailbox => mailbox.AsAddress()).ToList(), context.Pipe.IsSecure, context.Authentication.IsAuthenticated));
            }
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    /// <summary>Accepts every login and keeps the last user and password.</summary>
    public class RecordingUserAuthenticator : UserAuthenticator
    {
        public string User { get; private set; }
        public string Password { get; private set; }

        public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
        {
            User = user;
            Password = password;
            return Task.FromResult(true);
        }
    }
}
