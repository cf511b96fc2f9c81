using System.ComponentModel.DataAnnotations;

namespace TodoJwt.Dto.Input
{
    public class TodoItemRegistrationModel
    {
        [Required]
        public string Name { get; set; }
    }
}
