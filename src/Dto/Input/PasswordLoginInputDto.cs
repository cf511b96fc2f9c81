using System.ComponentModel.DataAnnotations;

namespace TodoJwt.Dto.Input
{
    public class PasswordLoginInputDto
    {
        [Required, EmailAddress]
        public string Email { get; set; }

        [Required]
        public string Password { get; set; }

        public string Totp { get; set; }

        public string Recovery { get; set; }
    }
}
