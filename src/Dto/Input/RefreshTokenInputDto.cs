using System.ComponentModel.DataAnnotations;

namespace TodoJwt.Dto.Input
{
    public class RefreshTokenInputDto
    {
        [Required, EmailAddress]
        public string Email { get; set; }

        [Required]
        public string RefreshToken { get; set; }
    }
}
