using Microsoft.AspNetCore.Identity;

namespace TodoJwt.Domain
{
    public class TodoUser : IdentityUser
    {
    }
}
