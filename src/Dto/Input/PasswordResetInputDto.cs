using System.ComponentModel.DataAnnotations;

namespace TodoJwt.Dto.Input
{
    public class PasswordResetInputDto
    {
        [Required, EmailAddress]
        public string Email { get; set; }

        [Required]
        public string Token { get; set; }

        [Required]
        public string Password { get; set; }
    }
}
