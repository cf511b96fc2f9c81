using System;

namespace TodoJwt.Dto.Output
{
    public class TodoItemOutputDto
    {
        public string Name { get; set; }
        public bool IsDone { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
