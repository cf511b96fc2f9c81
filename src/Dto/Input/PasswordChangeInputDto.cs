using System.ComponentModel.DataAnnotations;

namespace TodoJwt.Dto.Input
{
    public class PasswordChangeInputDto
    {
        [Required]
        public string OldPassword { get; set; }

        [Required]
        public string NewPassword { get; set; }
    }
}
