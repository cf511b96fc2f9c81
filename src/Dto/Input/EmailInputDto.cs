using System.ComponentModel.DataAnnotations;

namespace TodoJwt.Dto.Input
{
    public class EmailInputDto
    {
        [Required, EmailAddress]
        public string Email { get; set; }
    }
}
