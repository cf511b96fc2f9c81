using System.ComponentModel.DataAnnotations;

namespace TodoJwt.Dto.Input
{
    public class UserRegistrationModel
    {
        [Required, EmailAddress]
        public string Email { get; set; }

        [Required]
        public string Password { get; set; }
    }
}
