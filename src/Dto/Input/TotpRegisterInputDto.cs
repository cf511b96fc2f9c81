using System.ComponentModel.DataAnnotations;

namespace TodoJwt.Dto.Input
{
    public class TotpRegisterInputDto
    {
        [Required]
        public string Token { get; set; }
    }
}
