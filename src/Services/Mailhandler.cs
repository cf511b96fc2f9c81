using System.Net.Mime;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace TodoJwt.Services
{
    /// <summary>
    /// Sends plain mails holding a token by SMTP to Smtp:Host and Smtp:Port; each method answers
    /// false when the mail could not be sent.
    /// </summary>
    public class Mailhandler
    {
        private readonly IConfiguration _configuration;

        public Mailhandler(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<bool> SendEmailConfirmationAsync(string email, string token)
        {
            return SendAsync(email, "Confirm your email", "Your email confirmation token: " + token);
        }

        public Task<bool> SendPasswordResetTokenAsync(string email, string token)
        {
            return SendAsync(email, "Reset your password", "Your password reset token: " + token);
        }

        private async Task<bool> SendAsync(string email, string subject, string body)
        {
            try
            {
                using var client = new SmtpClient(_configuration["Smtp:Host"], int.Parse(_configuration["Smtp:Port"]));
                using var message = new MailMessage(_configuration["Smtp:From"], email, subject, body);
                // Sent unwrapped, so that the token can be copied from the mail as it is.
                message.BodyTransferEncoding = TransferEncoding.SevenBit;
                await client.SendMailAsync(message);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
