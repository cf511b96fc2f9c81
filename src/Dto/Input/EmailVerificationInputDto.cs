using System.ComponentModel.DataAnnotations;

namespace TodoJwt.Dto.Input
{
    public class EmailVerificationInputDto
    {
        [Required, EmailAddress]
        public string Email { get; set; }

        [Required]
        public string Token { get; set; }
    }
}
